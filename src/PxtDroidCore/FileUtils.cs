using System;
using System.IO;
using Android.Content;

namespace PxtDroidCore
{
    public static class FileUtils
    {
        /// <summary>The app's private data folder (the personal folder, as on Android), created when missing.</summary>
        public static string GetAppDataDirectoryPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
        }

        /// <summary>Puts a .nomedia file in the folder so media scanners skip it.</summary>
        public static void PreventFolderFromAppearingInGallery(string folderPath)
        {
            var marker = Path.Combine(folderPath, ".nomedia");
            if (Directory.Exists(folderPath) && !File.Exists(marker))
                File.WriteAllBytes(marker, new byte[0]);
        }

        /// <summary>Changes path to a name no file has yet ("a.jpg", "a (1).jpg", ...); false when none is found.</summary>
        public static bool GetUniqueFilePath(ref string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;
            if (!File.Exists(filePath))
                return true;
            var dir = Path.GetDirectoryName(filePath);
            var name = Path.GetFileNameWithoutExtension(filePath);
            var ext = Path.GetExtension(filePath);
            for (var i = 1; i < 10000; i++)
            {
                var candidate = Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(candidate))
                {
                    filePath = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The extension with its dot (".jpg"), or "" when there is none.</summary>
        public static string GetFileExtension(string filePath)
        {
            return Path.GetExtension(filePath ?? string.Empty);
        }

        public static bool CopyFile(string srcFilePath, string dstFilePath, bool overwrite, bool moveFile, bool createFolder)
        {
            try
            {
                var dir = Path.GetDirectoryName(dstFilePath);
                if (createFolder && !string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                if (moveFile)
                    File.Move(srcFilePath, dstFilePath, overwrite);
                else
                    File.Copy(srcFilePath, dstFilePath, overwrite);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The local path of a file URI (or of a bare path); null for a URI that names no local file.</summary>
        public static string GetAbsoluteFilePathFromUri(Android.Net.Uri uri, Context context)
        {
            if (uri == null)
                return null;
            var scheme = uri.Scheme;
            if (string.IsNullOrEmpty(scheme) || scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                return uri.Path;
            return null;
        }
    }
}
