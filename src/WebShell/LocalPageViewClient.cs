/*
 * Serves a web app to an Android WebView from local storage, where most files are kept
 * AES-encrypted and found through a decrypted path-to-file map. Navigation to "exApp:http" URLs is
 * let through and served from disk by ShouldInterceptRequest; every other navigation is cancelled
 * and handed to the fragment. DownloadAndUnpackAsync fills content/static from a downloaded zip
 * and writes version.txt. LoadResourceMap then reads the encrypted .cfg map only when that version
 * matches appDataVersion. Until the map is loaded, every request except /index.html answers with
 * an empty page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PxtDroidCore;
using System.IO.Compression;
using Android.Webkit;
using Resources;

namespace WebShell
{
    internal class LocalPageViewClient : Org.Apache.Cordova.Engine.SystemWebViewClient
    {
        /// <summary>
        /// Null when built through the first constructor, so external URLs are then only blocked
        /// and GetLocalAssetFile returns null.
        /// </summary>
        AppLib.ErpAppWebFragment fragment;

        /// <summary>
        /// Version this client expects: ReadResourceMap compares it with version.txt, and
        /// DownloadAndUnpackAsync writes it there after a successful unpack.
        /// </summary>
        readonly int appDataVersion;

        /// <summary>
        /// Folder holding the plain index.html and the encrypted files named by the map; the
        /// fragment constructor points it at content/static under the app data directory.
        /// </summary>
        readonly string appDataDir;
        readonly string clientAppsDir;
        /// <summary>
        /// Compared with the finished URL by exact string equality, so a different query or
        /// fragment does not count as the home page.
        /// </summary>
        readonly string homePageUrl;

        AppLib.OnHomePageLoaded homePageHandler;

        /// <summary>
        /// Maps a request path such as "/js/main.js" to an encrypted file name relative to
        /// appDataDir; null means no lookups succeed.
        /// </summary>
        Dictionary<string, string> _AppFilesMap;

        /// <summary>
        /// Set only by LoadResourceMap; true whenever a map object exists, even an empty one.
        /// </summary>
        public bool hasResourceMap;

        public LocalPageViewClient(
            int appDataVersion,
            string appDataDir,
            string clientAppsDir,
            string homePageUrl,
            AppLib.OnHomePageLoaded handler,
            Dictionary<string, string> appFilesMap = null
            ) : base()
        {
            this.fragment = null;

            this.appDataVersion = appDataVersion;
            this.appDataDir = appDataDir;
            this.clientAppsDir = clientAppsDir;
            this.homePageUrl = homePageUrl;

            this.homePageHandler = handler;

            this._AppFilesMap = appFilesMap;
        }

        /// <summary>
        /// fragment.WebSource is read before this body runs, so the fragment must not be null here.
        /// </summary>
        public LocalPageViewClient(AppLib.ErpAppWebFragment fragment, Org.Apache.Cordova.Engine.SystemWebViewEngine engine,
            int appDataVersion, string homePageName, AppLib.OnHomePageLoaded handler)
            : this(appDataVersion, Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "content/static"), null, fragment.WebSource, handler)
        {
            this.fragment = fragment;
        }

        /// <summary>
        /// Every encrypt and decrypt path hashes these UTF-8 bytes with SHA-256 before key
        /// derivation, so changing this value makes all stored files unreadable.
        /// </summary>
        string GetPassphrase()
        {
            return "YOUR_PASSPHRASE";
        }

        /// <summary>
        /// Returning false lets the WebView load exApp:http URLs itself, which routes them through
        /// ShouldInterceptRequest; everything else is cancelled and opened by the fragment.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            if (url.StartsWith("exApp:http", StringComparison.OrdinalIgnoreCase))
                return false;

            if (fragment != null)
            {
                fragment.OpenExternalUrl(url);
            }

            return true;
        }

        /// <summary>
        /// Same rule as the string overload; the two must stay in step, since newer WebViews call
        /// this one.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            string url = request.Url.ToString();

            if (url.StartsWith("exApp:http", StringComparison.OrdinalIgnoreCase))
                return false;

            if (fragment != null)
            {
                fragment.OpenExternalUrl(url);
            }

            return true;
        }

        /// <summary>
        /// Any certificate error cancels the load; no path proceeds past it.
        /// </summary>
        public override void OnReceivedSslError(WebView view, Android.Webkit.SslErrorHandler handler, Android.Net.Http.SslError error)
        {
            handler.Cancel();
        }

        /// <summary>
        /// The handler runs each time the home URL finishes loading, not just once; a null handler
        /// throws NullReferenceException here.
        /// </summary>
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            if (url == homePageUrl)
            {
                homePageHandler();
            }
        }

        /// <summary>
        /// Returning null lets the WebView fetch the URL normally, so only exApp:http requests are
        /// served from disk.
        /// </summary>
        public override WebResourceResponse ShouldInterceptRequest(WebView view, string url)
        {
            if (!url.StartsWith("exApp:http", StringComparison.OrdinalIgnoreCase))
                return null;

            string fileName = new Uri(url.Substring("exApp:".Length)).AbsolutePath;

            byte[] buffer = null;

            // index.html is read unencrypted, which lets the theme download in
            // DownloadAndUnpackAsync replace it; if the read fails, the lookup falls through to
            // the map.
            if (fileName == "/index.html")
            {
                try
                {
                    buffer = System.IO.File.ReadAllBytes(Path.Combine(appDataDir, "index.html"));
                }
                catch (System.Exception ex)
                {

                }
            }

            if (buffer == null)
            {
                string encryptedFileName = string.Empty;

                if (_AppFilesMap != null)
                {
                    // TryGetValue sets the out value to null on a miss, which the IsNullOrEmpty
                    // check below covers.
                    _AppFilesMap.TryGetValue(fileName, out encryptedFileName);
                }

                // ReadAllBytes inside DecryptToArray throws if the mapped file is absent; only the
                // decryption step itself is caught, in Decrypt.
                if (!string.IsNullOrEmpty(encryptedFileName))
                    buffer = DecryptToArray(Path.Combine(appDataDir, encryptedFileName));
                // An unmapped file, or one that does not decrypt, answers empty.
                if (buffer == null)
                {
                    return new WebResourceResponse("text/html", "UTF-8", new MemoryStream(System.Text.Encoding.UTF8.GetBytes("")));
                }
            }

            string mimeType = string.Empty;

            // Extensions compare ordinally and case-sensitively; a name that matches no branch is
            // served as text/plain.
            if (System.IO.Path.GetExtension(fileName) == ".jpg")
            {
                mimeType = "image/jpeg";
            }
            else if (System.IO.Path.GetExtension(fileName) == ".jpeg")
            {
                mimeType = StringDecoder.DecodeString(980);
            }
            else if (System.IO.Path.GetExtension(fileName) == ".png")
            {
                mimeType = "image/png";
            }
            else if (System.IO.Path.GetExtension(fileName) == ".svg")
            {
                mimeType = "image/svg+xml";
            }
            else if (System.IO.Path.GetExtension(fileName) == StringDecoder.DecodeString(944))
            {
                mimeType = StringDecoder.DecodeString(1084);
            }
            else
            {
                mimeType = "text/plain";
            }

            // The buffer holds the raw decrypted bytes; UTF-8 is declared for every type, images
            // included.
            return new WebResourceResponse(mimeType, "UTF-8", new MemoryStream(buffer));
        }

        /// <summary>
        /// Call after content has been unpacked and its version saved; otherwise the map stays null
        /// and hasResourceMap false.
        /// </summary>
        public void LoadResourceMap()
        {
            _AppFilesMap = ReadResourceMap(appDataVersion);

            hasResourceMap = (_AppFilesMap != null);
        }

        /// <summary>
        /// Returns null on a version mismatch, a missing folder or no .cfg file. Lines split on
        /// '\n', then on '|'; only lines with exactly two fields are kept, and Trim removes any
        /// '\r'. Example: "/app.js | f1.bin" maps "/app.js" to "f1.bin". A repeated key makes
        /// Dictionary.Add throw. If decryption fails, an empty map is returned, not null.
        /// </summary>
        public Dictionary<string, string> ReadResourceMap(int version)
        {
            if (GetCurrentAppDataVersion() != version)
                return null;

            string path = System.IO.Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "content/static");

            if (!System.IO.Directory.Exists(path))
                return null;

            string[] fileList = System.IO.Directory.GetFiles(path, "*.cfg");

            if (fileList.Length > 0)
            {
                Dictionary<string, string> map = new Dictionary<string, string>();

                // Directory.GetFiles does not guarantee order, so with several .cfg files the
                // chosen one is not fixed.
                string filePath = fileList[0];

                byte[] clearBytes = DecryptToArray(filePath);

                if (clearBytes != null)
                {
                    string[] content = System.Text.Encoding.UTF8.GetString(clearBytes).Split(new char[] { '\n' });

                    foreach (string s in content)
                    {
                        string[] s_map = s.Split(new char[] { '|' });

                        if (s_map.Length == 2)
                        {
                            map.Add(s_map[0].Trim(), s_map[1].Trim());
                        }
                    }
                }

                return map;
            }

            return null;
        }

        /// <summary>
        /// A missing file, empty text or non-integer text all yield 0, so an expected version of 0
        /// also matches when version.txt is absent.
        /// </summary>
        int GetCurrentAppDataVersion()
        {
            int ret = 0;

            try
            {
                string content = System.IO.File.ReadAllText(System.IO.Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "content/static", "version.txt"));

                if (!string.IsNullOrEmpty(content))
                {
                    ret = int.Parse(content);
                }
            }
            catch (System.Exception ex)
            {
                ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// Write failures are ignored; the next ReadResourceMap then finds a mismatched version and
        /// returns null.
        /// </summary>
        void SaveAppDataVersion(int version)
        {
            try
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "content/static", "version.txt"), version.ToString());
            }
            catch (System.Exception ex)
            {

            }
        }

        /// <summary>
        /// Each Generate method fills one index and calls the next, so the chain sets all eight
        /// bytes; byte.Parse throws if a value is not an integer from 0 to 255. Encrypt and Decrypt
        /// both call this, so both always derive from the same salt.
        /// </summary>
        byte[] CreateSalt()
        {
            byte[] bytes = new byte[8];
            Generate1stByte(ref bytes);

            return bytes;
        }

        void Generate1stByte(ref byte[] bytes)
        {
            bytes[0] = byte.Parse(StringDecoder.DecodeString(1202));
            Generate2ndByte(ref bytes);
        }

        void Generate2ndByte(ref byte[] bytes)
        {
            bytes[1] = byte.Parse(StringDecoder.DecodeString(1210));
            Generate3rdByte(ref bytes);
        }

        void Generate3rdByte(ref byte[] bytes)
        {
            bytes[2] = byte.Parse(StringDecoder.DecodeString(1216));
            Generate4thByte(ref bytes);
        }

        void Generate4thByte(ref byte[] bytes)
        {
            bytes[3] = byte.Parse(StringDecoder.DecodeString(1224));
            Generate5thByte(ref bytes);
        }

        void Generate5thByte(ref byte[] bytes)
        {
            bytes[4] = byte.Parse(StringDecoder.DecodeString(1232));
            Generate6thByte(ref bytes);
        }

        void Generate6thByte(ref byte[] bytes)
        {
            bytes[5] = byte.Parse(StringDecoder.DecodeString(1240));
            Generate7thByte(ref bytes);
        }

        void Generate7thByte(ref byte[] bytes)
        {
            bytes[6] = byte.Parse(StringDecoder.DecodeString(1248));
            Generate8thByte(ref bytes);
        }

        void Generate8thByte(ref byte[] bytes)
        {
            bytes[7] = byte.Parse(StringDecoder.DecodeString(1254));
        }

        /// <summary>
        /// Rfc2898DeriveBytes runs 1000 iterations; the first 32 bytes from its stream become the
        /// key and the next 16 the IV. CBC uses the default PKCS7 padding, so 20 input bytes give
        /// 32 output bytes.
        /// </summary>
        byte[] Encrypt(byte[] clearBytes, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            byte[] saltBytes = CreateSalt();

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        // Closing flushes the final padded block; MemoryStream.ToArray still works
                        // after the stream is closed.
                        cs.Close();
                    }

                    encryptedBytes = ms.ToArray();
                }
            }
            return encryptedBytes;
        }

        /// <summary>
        /// Key and IV must be derived exactly as in Encrypt. Any exception, such as a padding error
        /// from a wrong key or truncated data, makes this return null.
        /// </summary>
        byte[] Decrypt(byte[] cipherBytes, byte[] passwordBytes)
        {
            byte[] clearBytes = null;

            byte[] saltBytes = CreateSalt();

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            cs.Close();
                        }

                        clearBytes = ms.ToArray();
                    }
                }
            }
            catch (System.Exception ex)
            {

            }

            return clearBytes;
        }

        /// <summary>
        /// Reads the whole file into memory; the output has the format DecryptToArray reads back.
        /// </summary>
        void EncryptFileWithPassphrase(string sourceFilePath, string encodedFilePath)
        {
            byte[] clearBytes = System.IO.File.ReadAllBytes(sourceFilePath);
            byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(GetPassphrase());

            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] cipherBytes = Encrypt(clearBytes, passwordBytes);
            System.IO.File.WriteAllBytes(encodedFilePath, cipherBytes);
        }

        void DecryptFileWithPassphrase(string sourceFilePath, string outputFilePath)
        {
            byte[] cipherBytes = System.IO.File.ReadAllBytes(sourceFilePath);
            byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(GetPassphrase());
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] clearBytes = Decrypt(cipherBytes, passwordBytes);
            System.IO.File.WriteAllBytes(outputFilePath, clearBytes);
        }

        /// <summary>
        /// Without a fragment there is no asset source, so the result is null.
        /// </summary>
        byte[] GetLocalAssetFile(string fileName)
        {
            if (fragment != null)
            {
                return fragment.GetLocalAssetFile(fileName);
            }

            return null;
        }

        /// <summary>
        /// The read path used for both request serving and map loading; null means decryption
        /// failed.
        /// </summary>
        byte[] DecryptToArray(string file)
        {
            byte[] buffer;
            byte[] passwordBytes;

            buffer = System.IO.File.ReadAllBytes(file);

            passwordBytes = System.Text.Encoding.UTF8.GetBytes(GetPassphrase());

            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            return Decrypt(buffer, passwordBytes);
        }

        /// <summary>
        /// Writes UTF-8 text in the same encrypted format that ReadResourceMap decrypts and parses.
        /// </summary>
        void EncryptToFile(string value, string outputFilePath)
        {
            byte[] clearBytes = System.Text.Encoding.UTF8.GetBytes(value);
            byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(GetPassphrase());

            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] cipherBytes = Encrypt(clearBytes, passwordBytes);
            System.IO.File.WriteAllBytes(outputFilePath, cipherBytes);
        }

        /// <summary>
        /// Returns an empty string on success and a message otherwise. On HTTP 200 it clears
        /// content/static, extracts the zip, optionally replaces index.html with the theme
        /// download, then saves appDataVersion. The version is not saved if any step before that
        /// throws.
        /// </summary>
        public async Task<string> DownloadAndUnpackAsync(string serverEndPoint, string themeCssEndPoint, FileTransferProgressIndicator progressHandler)
        {
            string ret = string.Empty;

            String download_file;

            download_file = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(7278));
            if (!Directory.Exists(download_file))
            {
                Directory.CreateDirectory(download_file);
            }

            download_file = Path.Combine(download_file, "content.zip");

            try
            {
                int download_status;

                download_status = await new AppLib.GetUpdatesUrl("", 1, "").DownloadFileAsync(serverEndPoint, download_file,
                    StringDecoder.DecodeString(628), progressHandler, null);

                if (download_status == 200)
                {
                    String download_dir = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "content/static");

                    if (Directory.Exists(download_dir))
                    {
                        // Only top-level files are deleted; subfolders remain, and the
                        // extraction's overwrite flag replaces colliding files in them.
                        foreach (var f in (new DirectoryInfo(download_dir)).GetFiles())
                        {
                            f.Delete();
                        }
                    }

                    // ExtractToDirectory creates download_dir if the folder above did not exist.
                    ZipFile.ExtractToDirectory(download_file, download_dir, true);

                    if (!string.IsNullOrEmpty(themeCssEndPoint))
                    {
                        string theme_file = Path.Combine(download_dir, "index.html");

                        using WebClient wbc = new WebClient();
                        // DownloadFile is synchronous and overwrites the index.html just
                        // extracted.
                        wbc.DownloadFile(new Uri(themeCssEndPoint), theme_file);
                    }

                    // Callers should follow a successful return with LoadResourceMap so the map
                    // matches the new files.
                    SaveAppDataVersion(appDataVersion);

                    if (File.Exists(download_file))
                    {
                        File.Delete(download_file);
                    }
                }
                else
                {
                    ret = "Failed to download session info. Error status:";
                }
            }
            catch (System.Exception df)
            {
                if (df != null)
                {
                    // Any exception's message becomes the return value.
                    ret = df.Message;
                }
            }

            // Also removes the zip when a failure left it behind.
            if (File.Exists(download_file))
            {
                File.Delete(download_file);
            }

            return ret;
        }
    }
}
