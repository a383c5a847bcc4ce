/*
 * Hosts a Cordova web view inside an Android fragment and gives the page's plugin a set of native
 * services. These cover a per-container store under the app data folder (encrypted data and
 * plain-text resources), downloading, caching and opening files, sharing and messaging intents,
 * the clipboard, and clearing the store. A host first sets the public properties and FragmentView.
 * OnCreate then builds WebSource from HomePageName, and after that come Initialize, then
 * PrepareResources and LoadUrl. Every storage path is resolved under one root folder through
 * CombineInside. Encrypted reads and writes go through EncryptBytes and DecryptBytes, keyed with
 * the SHA-256 hash of GetPassphrase. Results return through a Cordova CallbackContext with
 * KeepCallback false, so each page call gets one answer.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;
using Org.Json;

using PxtDroidCore;
using WebShell;
using Resources;

using File = System.IO.File;
using Path = System.IO.Path;
using Uri = Android.Net.Uri;

using Tasks = System.Threading.Tasks;

namespace AppLib
{
    public class ErpAppWebFragment : Fragment
    {
        /// <summary>
        /// Created in Initialize; LoadUrl dereferences it, so calling LoadUrl before Initialize
        /// throws a NullReferenceException.
        /// </summary>
        private CordovaWebViewImpl CordovaWebView;
        /// <summary>
        /// Found by resource id in Initialize and null before then, which is why OnDestroy and
        /// SetBrowserVisibility guard their use of it.
        /// </summary>
        private SystemWebView HomeBrowser;
        /// <summary>
        /// Built in Initialize. ResourcePrepared, PrepareResources and LoadThemeAsync all
        /// dereference it without a null check, so they need Initialize to have run.
        /// </summary>
        private LocalPageViewClient HomeBrowserClient;
        /// <summary>
        /// Handed to LocalPageViewClient in Initialize, so it must be set before Initialize for the
        /// client to see it.
        /// </summary>
        private int packVersion = default;
        public int PackVersion
        {
            get { return packVersion; }
            set { packVersion = value; }
        }
        /// <summary>
        /// Read in OnCreate to format WebSource and again in Initialize. Setting it after OnCreate
        /// changes the client but leaves WebSource stale.
        /// </summary>
        private string homePageName = default;
        public string HomePageName
        {
            get { return homePageName; }
            set { homePageName = value; }
        }
        /// <summary>
        /// URL loaded by LoadUrl. OnCreate overwrites whatever the host assigned before it.
        /// </summary>
        private string webSource = default;
        public string WebSource
        {
            get { return webSource; }
            set { webSource = value; }
        }
        private string apiUrl = default;
        public string ApiUrl
        {
            get { return apiUrl; }
            set { apiUrl = value; }
        }
        private string instTitle = default;
        public string InstTitle
        {
            get { return instTitle; }
            set { instTitle = value; }
        }
        private string instCode = default;
        public string InstCode
        {
            get { return instCode; }
            set { instCode = value; }
        }
        private string trackingPageId = default;
        public string TrackingPageId
        {
            get { return trackingPageId; }
            set { trackingPageId = value; }
        }
        private int appInternalVersion = default;
        public int AppInternalVersion
        {
            get { return appInternalVersion; }
            set { appInternalVersion = value; }
        }
        /// <summary>
        /// Joined directly with VolatileStorageId, a fixed string and the file name to form the
        /// download URL in OpenLocalResource. No separator is inserted between StorageUrl and
        /// VolatileStorageId.
        /// </summary>
        private string storageUrl = default;
        public string StorageUrl
        {
            get { return storageUrl; }
            set { storageUrl = value; }
        }
        private string volatileStorageId = default;
        public string VolatileStorageId
        {
            get { return volatileStorageId; }
            set { volatileStorageId = value; }
        }
        /// <summary>
        /// Folder that receives timestamped copies of non-image files before they are passed to
        /// another app.
        /// </summary>
        private string tempStoragePath = default;
        public string TempStoragePath
        {
            get { return tempStoragePath; }
            set { tempStoragePath = value; }
        }
        /// <summary>
        /// Created in the constructor and passed to CordovaWebView.Init, so it exists before
        /// Initialize runs.
        /// </summary>
        private ErpAppWebFragmentCordovaInterface cordovaInterface = default;
        /// <summary>
        /// Assigned in OnAttach and null before attachment. Toasts, intents, assets and system
        /// services all go through it.
        /// </summary>
        private Activity rootActivity = default;
        public Activity RootActivity
        {
            get { return rootActivity; }
            set { rootActivity = value; }
        }
        private View fragmentView = default;
        public View FragmentView
        {
            get { return fragmentView; }
            set { fragmentView = value; }
        }
        /// <summary>
        /// Non-null only while an OpenLocalResource download is running; it is cancelled and
        /// cleared afterwards.
        /// </summary>
        private StrictProgressIndicator progressIndicator = default;

        public ErpAppWebFragment()
        {
            cordovaInterface = new ErpAppWebFragmentCordovaInterface(this);
        }

        /// <summary>
        /// Saves the attaching activity so that later native calls from the page can reach it.
        /// </summary>
        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            this.RootActivity = (Activity)activity;
        }

        /// <summary>
        /// HomePageName has to be set before the fragment is created, because it is formatted into
        /// WebSource here, once.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            WebSource = String.Format(StringDecoder.DecodeString(738), this.HomePageName);
        }

        /// <summary>
        /// Exceptions are swallowed because HomeBrowser is still null if Initialize never ran, and
        /// the destroy must not fail in that case.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            try
            {
                this.HomeBrowser.CordovaWebView.HandleDestroy();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds no view of its own; Initialize looks up the web view in FragmentView, which the
        /// host supplies.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        /// <summary>
        /// Empty virtual hook; subclasses override it, and the other empty virtual methods below,
        /// to add behaviour.
        /// </summary>
        public virtual void InitExit()
        {
        }

        /// <summary>
        /// The order matters. Plugin entries must be complete before Init, the client must be
        /// attached before any load, and the view stays hidden until the host shows it.
        /// delOnContentLoaded goes to LocalPageViewClient for its page-loaded handling.
        /// </summary>
        public void Initialize(View view, int resId, OnHomePageLoaded delOnContentLoaded)
        {
            ConfigXmlParser parser = new ConfigXmlParser();
            parser.Parse(Android.App.Application.Context);
            // Registers ErpFragmentPG, holding this fragment, under a fixed name, so that page
            // calls to that plugin land on this instance's public methods.
            parser.PluginEntries.Add(new PluginEntry(StringDecoder.DecodeString(42), new ErpFragmentPG(this)));
            this.HomeBrowser = (SystemWebView)FragmentView.FindViewById(resId);
            // Kept hidden so the host can reveal it through SetBrowserVisibility once content is
            // ready.
            this.HomeBrowser.Visibility = ViewStates.Invisible;

            SystemWebViewEngine engine = new SystemWebViewEngine(HomeBrowser);
            this.CordovaWebView = new CordovaWebViewImpl(engine);
            this.HomeBrowserClient = new LocalPageViewClient(this, engine, this.PackVersion, this.HomePageName, delOnContentLoaded);
            this.HomeBrowser.SetWebViewClient(this.HomeBrowserClient);

            // The plugin list passed here includes the entry added above, so that plugin is known
            // to this web view from the first load.
            this.CordovaWebView.Init(this.cordovaInterface, parser.PluginEntries, parser.Preferences);
            CordovaWebView.ClearCache();
        }

        /// <summary>
        /// Reports the client's hasResourceMap flag, which the host can check before deciding
        /// whether to call PrepareResources.
        /// </summary>
        public bool ResourcePrepared
        {
            get { return this.HomeBrowserClient.hasResourceMap; }
        }

        public void PrepareResources()
        {
            HomeBrowserClient.LoadResourceMap();
        }

        public void LoadUrl()
        {
            this.CordovaWebView.LoadUrl(this.WebSource);
        }

        /// <summary>
        /// Null and exception guarded, so calls made before Initialize or after the view is torn
        /// down do nothing.
        /// </summary>
        public void SetBrowserVisibility(ViewStates state)
        {
            if (this.HomeBrowser != null)
            {
                try
                {
                    this.HomeBrowser.Visibility = state;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Delegates to the client, which downloads from the server and theme endpoints, unpacks
        /// the result and reports progress through progressHandler. The returned string comes
        /// straight from the client.
        /// </summary>
        public async Tasks.Task<String> LoadThemeAsync(String serverEndPoint, String themeCssEndPoint, FileTransferProgressIndicator progressHandler)
        {
            return await this.HomeBrowserClient.DownloadAndUnpackAsync(serverEndPoint, themeCssEndPoint, progressHandler);
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it or see its exceptions. It
        /// makes sure the file is in the cache folder (downloading it once if needed), then opens
        /// it. Three image extensions go to OpenLocalPhotoInViewer; every other extension goes to
        /// an external app.
        /// </summary>
        public async void OpenLocalResource(string container, string resFileName, string extension, string shareTitle = "", string title1 = "", string title2 = "", string title3 = "", string title4 = "", string title5 = "")
        {
            bool errorDisplayed = false;

            if (string.IsNullOrEmpty(extension))
                return;
            // Normalizes the extension so the comparisons below are case-insensitive; for example
            // " PDF " becomes "pdf". An extension that is only whitespace ends the call here.
            extension = extension.Trim().ToLower();
            if (string.IsNullOrEmpty(extension))
                return;

            // Creates the cache root before the path checks, because CombineInside resolves paths
            // relative to it.
            string resCacheFilePath = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(1262));
            if (!Directory.Exists(resCacheFilePath))
                Directory.CreateDirectory(resCacheFilePath);

            string resCacheRoot = resCacheFilePath;
            // Both the container folder and the container-plus-file path must resolve inside the
            // cache root. The second call only validates, and its result is discarded. An escaping
            // name such as "../x" throws UnauthorizedAccessException, and the method returns
            // without any message.
            try
            {
                resCacheFilePath = CombineInside(resCacheRoot, container);
                CombineInside(resCacheRoot, container, resFileName);
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            if (!Directory.Exists(resCacheFilePath))
                Directory.CreateDirectory(resCacheFilePath);

            resCacheFilePath = Path.Combine(resCacheFilePath, resFileName);
            // An existing cached file is reused as it is; it is never downloaded again here.
            if (!File.Exists(resCacheFilePath))
            {
                this.progressIndicator = new StrictProgressIndicator(this.RootActivity);
                progressIndicator.Show(StringDecoder.DecodeString(7468));
                // The download runs on a worker thread. The toast is marshalled to the UI thread.
                // errorDisplayed stops the later "not found" toast from appearing as a second
                // message.
                await Tasks.Task.Run(delegate
                {
                    try
                    {
                        using System.Net.WebClient w = new System.Net.WebClient();
                        string url = StorageUrl + VolatileStorageId + StringDecoder.DecodeString(3678) + resFileName;
                        w.DownloadFile(new System.Uri(url), resCacheFilePath);
                    }
                    catch (Exception)
                    {
                        errorDisplayed = true;
                        RootActivity.RunOnUiThread(delegate { RootActivity.ShowToast(StringDecoder.DecodeString(7432), ToastLength.Long, GravityFlags.Center); });
                    }
                });

                // Runs after the await, whether the download succeeded or not, so the indicator is
                // always dismissed.
                if (progressIndicator != null)
                {
                    progressIndicator.Cancel();
                    progressIndicator = null;
                }
            }

            // Checked again after the download, because a failed download can leave no file
            // behind.
            if (File.Exists(resCacheFilePath))
            {
                if (extension == StringDecoder.DecodeString(7500) || extension == StringDecoder.DecodeString(7510) || extension == StringDecoder.DecodeString(7520))
                {
                    this.OpenLocalPhotoInViewer(container, resFileName, extension, shareTitle, title1, title2, title3, title4, title5);
                }
                else
                {
                    // Builds the name from the current time, formatted with a fixed pattern,
                    // followed by a fixed separator and the extension. Each open therefore gets a
                    // distinct temp path, unless two opens fall in the same formatted time.
                    string tempFilePath = Path.Combine(TempStoragePath, DateTime.Now.ToString(StringDecoder.DecodeString(6198)) + StringDecoder.DecodeString(3006) + extension);
                    PlatformUtils.OpenFileInOtherApp(RootActivity, resCacheFilePath, tempFilePath, extension);
                }
            }
            else if (!errorDisplayed)
            {
                RootActivity.ShowToast(StringDecoder.DecodeString(7532), ToastLength.Short, GravityFlags.Center);
            }
        }

        public virtual void OpenLocalPhotoInViewer(string container, string resFileName, string extension,
            string shareTitle, string title1, string title2, string title3, string title4, string title5)
        {
        }

        public virtual void OnLogoutInitiated()
        {
        }

        public virtual void OnCaptureCameraImage(int imgWidth, int imgHeight, CallbackContext cb)
        {
        }

        public virtual void OnGetExistingImage(int imgWidth, int imgHeight, CallbackContext cb)
        {
        }

        /// <summary>
        /// Supplies the input to the key. EncryptData, DecryptData, SetLocalData and GetLocalData
        /// all hash it the same way, so they can read each other's output.
        /// </summary>
        private string GetPassphrase()
        {
            return StringDecoder.DecodeString(1484);
        }

        /// <summary>
        /// The passphrase is UTF-8 encoded and SHA-256 hashed to 32 bytes, the data is encrypted
        /// with EncryptBytes, and the result is Base64 encoded. Any failure, such as null data,
        /// returns an empty string rather than throwing.
        /// </summary>
        public string EncryptData(string data)
        {
            try
            {
                byte[] k = Encoding.UTF8.GetBytes(GetPassphrase());
                k = SHA256.Create().ComputeHash(k);

                return Convert.ToBase64String(EncryptBytes(Encoding.UTF8.GetBytes(data), k));
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Reverses EncryptData. Invalid Base64 throws and returns "". DecryptBytes returns null
        /// for a wrong key or corrupt input, and GetString(null) then throws, so that also ends as
        /// "".
        /// </summary>
        public string DecryptData(string data)
        {
            try
            {
                byte[] encryptedData = Convert.FromBase64String(data);
                byte[] key = Encoding.UTF8.GetBytes(GetPassphrase());
                key = SHA256.Create().ComputeHash(key);

                byte[] decryptedData = DecryptBytes(encryptedData, key);

                return Encoding.UTF8.GetString(decryptedData);
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Writes content encrypted to root/container/dataName. Both paths pass CombineInside
        /// before the container folder is created, so a rejected name creates no folders. Any
        /// failure sets failed and is reported only through the callback.
        /// </summary>
        public void SetLocalData(string container, string dataName, string content, CallbackContext cb = default)
        {
            bool failed = false;
            try
            {
                string virtualStoragePath = Path.Combine(FileUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(1262));
                if (!Directory.Exists(virtualStoragePath))
                    Directory.CreateDirectory(virtualStoragePath);

                string storageRoot = virtualStoragePath;
                string dataFilePath = CombineInside(storageRoot, container, dataName);
                virtualStoragePath = CombineInside(storageRoot, container);
                if (!Directory.Exists(virtualStoragePath))
                    Directory.CreateDirectory(virtualStoragePath);

                byte[] key = Encoding.UTF8.GetBytes(GetPassphrase());
                key = SHA256.Create().ComputeHash(key);
                byte[] encData = EncryptBytes(Encoding.UTF8.GetBytes(content), key);

                File.WriteAllBytes(dataFilePath, encData);
            }
            catch (Exception)
            {
                failed = true;
            }

            // Sends Error or Ok with an empty message; nothing more than the status comes back.
            // Setting cb to default only clears the local parameter.
            if (cb != default)
            {
                try
                {
                    PluginResult pluginResult = new PluginResult(failed ? PluginResult.Status.Error : PluginResult.Status.Ok, "");
                    pluginResult.KeepCallback = false;
                    cb.SendPluginResult(pluginResult);
                    cb = default;
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Same path rules and callback as SetLocalData, but stores the text as plain UTF-8 without
        /// encryption. GetLocalResource reads it back; GetLocalData cannot.
        /// </summary>
        public void SetLocalResource(string container, string dataName, string content, CallbackContext cb = default)
        {
            bool failed = false;
            try
            {
                string virtualStoragePath = Path.Combine(FileUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(1262));
                if (!Directory.Exists(virtualStoragePath))
                    Directory.CreateDirectory(virtualStoragePath);

                string storageRoot = virtualStoragePath;
                string dataFilePath = CombineInside(storageRoot, container, dataName);
                virtualStoragePath = CombineInside(storageRoot, container);
                if (!Directory.Exists(virtualStoragePath))
                    Directory.CreateDirectory(virtualStoragePath);

                File.WriteAllText(dataFilePath, content, Encoding.UTF8);
            }
            catch (Exception)
            {
                failed = true;
            }

            if (cb != default)
            {
                try
                {
                    PluginResult pluginResult = new PluginResult(failed ? PluginResult.Status.Error : PluginResult.Status.Ok, "");
                    pluginResult.KeepCallback = false;
                    cb.SendPluginResult(pluginResult);
                    cb = default;
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Always answers Ok. A missing file, a failed decryption or a rejected path all come back
        /// as an empty string, so the page cannot tell "absent" from "failed".
        /// </summary>
        public void GetLocalData(string container, string dataName, CallbackContext cb)
        {
            String jsonCompatibleJsObject = "";
            try
            {
                string virtualStoragePath = CombineInside(Path.Combine(FileUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(1262)), container, dataName);
                if (File.Exists(virtualStoragePath))
                {
                    byte[] dataWithHash = File.ReadAllBytes(virtualStoragePath);
                    byte[] key = Encoding.UTF8.GetBytes(GetPassphrase());
                    key = SHA256.Create().ComputeHash(key);
                    byte[] resData = DecryptBytes(dataWithHash, key);
                    jsonCompatibleJsObject = Encoding.UTF8.GetString(resData);
                }
                else
                {
                    // Fallback for older storage: a plain file named dataName directly under the
                    // root, with no container.
                    string plainDataPath = CombineInside(Path.Combine(FileUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(1262)), dataName);
                    if (File.Exists(plainDataPath))
                    {
                        // Migrates that file. It is encrypted, written to the container path and
                        // deleted, so the next call takes the encrypted branch. If deletion fails,
                        // the exception is swallowed, but the text read before it is still
                        // returned.
                        jsonCompatibleJsObject = File.ReadAllText(plainDataPath, Encoding.UTF8);
                        byte[] key = Encoding.UTF8.GetBytes(GetPassphrase());
                        key = SHA256.Create().ComputeHash(key);
                        byte[] encryptedData = EncryptBytes(Encoding.UTF8.GetBytes(jsonCompatibleJsObject), key);
                        // The container folder may not exist yet at this point, because only
                        // GetLocal* reach here without a prior Set call.
                        Directory.CreateDirectory(Path.GetDirectoryName(virtualStoragePath));
                        File.WriteAllBytes(virtualStoragePath, encryptedData);
                        File.Delete(plainDataPath);
                    }
                }
            }
            catch (Exception)
            {
            }

            if (cb == default)
                return;

            try
            {
                PluginResult pluginResult = new PluginResult(PluginResult.Status.Ok, jsonCompatibleJsObject);
                pluginResult.KeepCallback = false;
                cb.SendPluginResult(pluginResult);
                cb = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Plain-text twin of GetLocalData. It has the same legacy fallback and migration, without
        /// encryption, and the same Ok-with-empty-string result on any failure.
        /// </summary>
        public void GetLocalResource(string container, string dataName, CallbackContext cb)
        {
            String jsonCompatibleJsObject = "";
            try
            {
                string virtualStoragePath = CombineInside(Path.Combine(FileUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(1262)), container, dataName);
                if (File.Exists(virtualStoragePath))
                {
                    jsonCompatibleJsObject = File.ReadAllText(virtualStoragePath, Encoding.UTF8);
                }
                else
                {
                    string plainDataPath = CombineInside(Path.Combine(FileUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(1262)), dataName);
                    if (File.Exists(plainDataPath))
                    {
                        jsonCompatibleJsObject = File.ReadAllText(plainDataPath, Encoding.UTF8);
                        Directory.CreateDirectory(Path.GetDirectoryName(virtualStoragePath));
                        File.WriteAllText(virtualStoragePath, jsonCompatibleJsObject, Encoding.UTF8);
                        File.Delete(plainDataPath);
                    }
                }
            }
            catch (Exception)
            {
            }

            if (cb == default)
                return;

            try
            {
                PluginResult pluginResult = new PluginResult(PluginResult.Status.Ok, jsonCompatibleJsObject);
                pluginResult.KeepCallback = false;
                cb.SendPluginResult(pluginResult);
                cb = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts an activity for the parsed URI using a fixed action string. Any exception, such
        /// as having no app that can handle the intent, is swallowed.
        /// </summary>
        public void OpenExternalUrl(string url)
        {
            try
            {
                StartActivity(new Intent(StringDecoder.DecodeString(128), Uri.Parse(url)));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The URL arrives Base64 encoded. Decoding errors leave url empty, and an empty result
        /// makes no call at all.
        /// </summary>
        public void OpenExternalB64EncodedUrl(string base64Url)
        {
            String url = "";
            try
            {
                url = Encoding.UTF8.GetString(Convert.FromBase64String(base64Url));
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(url))
                return;

            OpenExternalUrl(url);
        }

        /// <summary>
        /// Decodes the same way as OpenExternalBase64, then puts the URL as an extra on the intent
        /// that RootActivity provides for its document viewer.
        /// </summary>
        public void OpenUrlInDocViewer(string base64Url)
        {
            String url = "";
            try
            {
                url = Encoding.UTF8.GetString(Convert.FromBase64String(base64Url));
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(url))
                return;

            Intent intent = RootActivity.GetDocViewerIntent();
            intent.PutExtra(StringDecoder.DecodeString(634), url);
            StartActivity(intent);
        }

        /// <summary>
        /// Decodes the text from Base64, then sends it in an intent with a fixed action, extra key
        /// and MIME type. Empty or invalid input sends nothing.
        /// </summary>
        public void ShareText(string base64Text)
        {
            String text = "";
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(base64Text));
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(text))
                return;

            Intent intent = new Intent();
            intent.SetAction(StringDecoder.DecodeString(1284));
            intent.PutExtra(StringDecoder.DecodeString(1340), text);
            intent.SetType(StringDecoder.DecodeString(856));
            StartActivity(intent);
        }

        /// <summary>
        /// Unlike ShareText, this passes the Base64 text through undecoded; the receiving activity
        /// gets it as it is.
        /// </summary>
        public void InitTextMessage(string base64Text)
        {
            Intent intent = RootActivity.GetTextMessageIntent();
            intent.PutExtra(StringDecoder.DecodeString(1394), base64Text);
            StartActivity(intent);
        }

        public void InitMessageUsingGallery(string base64Text)
        {
            Intent intent = RootActivity.GetGalleryPhotoMessageIntent();
            intent.PutExtra(StringDecoder.DecodeString(1394), base64Text);
            StartActivity(intent);
        }

        public void InitMessageUsingFile(string base64Text)
        {
            Intent intent = RootActivity.GetFileMessageIntent();
            intent.PutExtra(StringDecoder.DecodeString(1394), base64Text);
            StartActivity(intent);
        }

        /// <summary>
        /// Reports Ok to the callback even when setting the clipboard fails. The confirmation toast
        /// appears only on success.
        /// </summary>
        public void SetClipboardText(string text, CallbackContext cb = null)
        {
            try
            {
                ((Android.Text.ClipboardManager)RootActivity.GetSystemService(StringDecoder.DecodeString(1418))).Text = text;

                Toast.MakeText(RootActivity, StringDecoder.DecodeString(1440), ToastLength.Short).Show();
            }
            catch (Exception)
            {
            }

            if (cb != default)
            {
                try
                {
                    PluginResult pluginResult = new PluginResult(PluginResult.Status.Ok, "");
                    pluginResult.KeepCallback = false;
                    cb.SendPluginResult(pluginResult);
                    cb = null;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Answers Ok with an empty string if reading the clipboard fails.
        /// </summary>
        public void GetClipboardText(CallbackContext cb)
        {
            String text = "";
            try
            {
                text = ((Android.Text.ClipboardManager)RootActivity.GetSystemService(StringDecoder.DecodeString(1418))).Text;
            }
            catch (Exception)
            {
            }

            if (cb == default)
                return;

            try
            {
                PluginResult pluginResult = new PluginResult(PluginResult.Status.Ok, text);
                pluginResult.KeepCallback = false;
                cb.SendPluginResult(pluginResult);
                cb = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the whole store folder recursively on a worker thread, then recreates it empty.
        /// Every container and file written by SetLocalData and SetLocalResource is removed. A
        /// folder that does not exist counts as success.
        /// </summary>
        public async void InitDeleteCache(CallbackContext cb = null)
        {
            bool failed = false;
            try
            {
                string dirPath = Path.Combine(FileUtils.GetAppDataDirectoryPath(), StringDecoder.DecodeString(1262));
                if (Directory.Exists(dirPath))
                {
                    await Tasks.Task.Run(delegate { Directory.Delete(dirPath, true); Directory.CreateDirectory(dirPath); });
                }
            }
            catch (Exception)
            {
                failed = true;
            }

            if (failed)
                Toast.MakeText(RootActivity, StringDecoder.DecodeString(7564), ToastLength.Long).Show();
            else
                Toast.MakeText(RootActivity, StringDecoder.DecodeString(7612), ToastLength.Short).Show();

            // The callback always receives Ok with an empty JSON array, whatever happened above;
            // only the toast shows a failure.
            if (cb != default)
            {
                try
                {
                    JSONArray emptyJSONArray = new JSONArray();
                    PluginResult pluginResult = new PluginResult(PluginResult.Status.Ok, emptyJSONArray);
                    pluginResult.KeepCallback = false;
                    cb.SendPluginResult(pluginResult);
                    cb = null;
                }
                catch (Exception)
                {
                }
            }
        }

        public void OpenAppInPlayStore()
        {
            PlatformUtils.OpenAppInPlayStore(RootActivity);
        }

        /// <summary>
        /// Copies the whole asset into memory. A missing asset, or any other error, returns null.
        /// </summary>
        public byte[] GetLocalAssetFile(String assetFilePath)
        {
            try
            {
                using (System.IO.Stream sr = RootActivity.Assets.Open(assetFilePath))
                using (MemoryStream content = new MemoryStream())
                {
                    sr.CopyTo(content);
                    return content.ToArray();
                }
            }
            catch (Exception)
            {
            }

            return default;
        }

        /// <summary>
        /// Combines the parts under baseFolder, then normalizes both paths. The result must equal
        /// the root or start with root plus the separator, otherwise it throws
        /// UnauthorizedAccessException. The added separator stops a sibling such as "/a/store2"
        /// from passing for root "/a/store". As an example, base "/a/store" with parts "../x" and
        /// "f" resolves to "/a/x/f" and throws. An absolute part replaces the base in Path.Combine,
        /// and the check rejects it too. On success it returns the combined path, which is not
        /// normalized.
        /// </summary>
        private static string CombineInside(string baseFolder, params string[] parts)
        {
            string combined = Path.Combine(baseFolder, Path.Combine(parts));
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(combined).TrimEnd(Path.DirectorySeparatorChar);
            if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new UnauthorizedAccessException();
            return combined;
        }

        /// <summary>
        /// Builds the 8-byte salt through the FillSaltByte chain. It is the same on every call,
        /// which lets DecryptBytes derive the same key and IV that EncryptBytes used.
        /// </summary>
        byte[] CreateSalt()
        {
            byte[] b = new byte[8];
            FillSaltByte0(ref b);
            return b;
        }

        /// <summary>
        /// Each step sets one index and calls the next, so only a call to FillSaltByte0 fills all
        /// eight bytes. byte.Parse throws if a decoded string is not a number from 0 to 255.
        /// </summary>
        void FillSaltByte0(ref byte[] b)
        {
            b[0] = byte.Parse(StringDecoder.DecodeString(1202));
            FillSaltByte1(ref b);
        }

        void FillSaltByte1(ref byte[] b)
        {
            b[1] = byte.Parse(StringDecoder.DecodeString(1550));
            FillSaltByte2(ref b);
        }

        void FillSaltByte2(ref byte[] b)
        {
            b[2] = byte.Parse(StringDecoder.DecodeString(1556));
            FillSaltByte3(ref b);
        }

        void FillSaltByte3(ref byte[] b)
        {
            b[3] = byte.Parse(StringDecoder.DecodeString(1562));
            FillSaltByte4(ref b);
        }

        void FillSaltByte4(ref byte[] b)
        {
            b[4] = byte.Parse(StringDecoder.DecodeString(1232));
            FillSaltByte5(ref b);
        }

        void FillSaltByte5(ref byte[] b)
        {
            b[5] = byte.Parse(StringDecoder.DecodeString(1570));
            FillSaltByte6(ref b);
        }

        void FillSaltByte6(ref byte[] b)
        {
            b[6] = byte.Parse(StringDecoder.DecodeString(1240));
            FillSaltByte7(ref b);
        }

        void FillSaltByte7(ref byte[] b)
        {
            b[7] = byte.Parse(StringDecoder.DecodeString(1578));
        }

        /// <summary>
        /// Stretches passwordBytes (already a SHA-256 hash) with PBKDF2 over the fixed salt for
        /// 1000 iterations. The first 32 derived bytes become the AES key and the next 16 the IV.
        /// CBC mode with the default PKCS7 padding rounds the output up to a whole 16-byte block;
        /// for example, 5 bytes become 16 and 16 bytes become 32. Exceptions propagate to the
        /// callers, which catch them.
        /// </summary>
        private byte[] EncryptBytes(byte[] bytesToBeEncrypted, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;
            byte[] saltArray = CreateSalt();

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;
                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, saltArray, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);
                    AES.Mode = CipherMode.CBC;

                    using (CryptoStream cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Closing the stream flushes the final padded block into ms. ToArray still
                        // works after ms is closed, so reading it afterwards is valid.
                        cs.Close();
                    }
                    encryptedBytes = ms.ToArray();
                }
            }

            return encryptedBytes;
        }

        /// <summary>
        /// Repeats the key derivation from EncryptBytes, so it only recovers data encrypted with
        /// the same passphrase. A wrong key or corrupt input usually fails the padding check when
        /// the stream closes. That exception is caught, and null is returned.
        /// </summary>
        private byte[] DecryptBytes(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;
            byte[] saltArray = CreateSalt();

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;
                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, saltArray, 1000);
                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);
                        AES.Mode = CipherMode.CBC;

                        using (CryptoStream cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                            cs.Close();
                        }
                        decryptedBytes = ms.ToArray();
                    }
                }
            }
            catch (Exception)
            {
            }
            return decryptedBytes;
        }
    }
}
