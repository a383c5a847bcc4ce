/*
 * Names for the library's shared preferences and service commands, plus static helpers over
 * Android's SharedPreferences and intents. Every preference call opens the named private
 * preferences file through the application context, so it needs no activity. The setters write
 * synchronously with Commit and return whether the write succeeded.
 */
using System.IO;
using Android.Content;

namespace PxtDroidCore
{
    /// <summary>Names of the library's preferences, extras and services.</summary>
    public static class FConstants
    {
        public const string prefNameSpace = "PxtDroidCorePrefs";
        public const string keyClientDataSource = "ClientDataSource";
        public const string keyClientDataStore = "ClientDataStore";
        public const string prefServiceStartUp = "ServiceStartUp";
        public const string clientAppPath = "ClientAppPath";
        // The sync service reads its command from the "command" extra; "RecMsg" makes it fetch messages.
        public const string keyServiceCmd = "command";
        public const string cmdServiceStart = "RecMsg";
    }

    public static class ServiceNames
    {
        public const string InstMsgSyncService = "InstMsgSyncService";
    }

    public static class PlatformUtils
    {
        /// <summary>
        /// No instance is kept here; Android returns the same preferences object for a given name.
        /// </summary>
        static ISharedPreferences Prefs(string ns)
        {
            return Android.App.Application.Context.GetSharedPreferences(ns, FileCreationMode.Private);
        }

        public static string GetStringPreference(string ns, string key, string defaultValue)
        {
            // The default is returned when the key is not stored.
            return Prefs(ns).GetString(key, defaultValue);
        }

        public static int GetIntPreference(string ns, string key, int defaultValue)
        {
            return Prefs(ns).GetInt(key, defaultValue);
        }

        public static bool SetStringPreference(string ns, string key, string value)
        {
            var editor = Prefs(ns).Edit();
            editor.PutString(key, value);
            // Commit blocks until the value is written to storage, unlike Apply.
            return editor.Commit();
        }

        public static bool SetIntPreference(string ns, string key, int value)
        {
            var editor = Prefs(ns).Edit();
            editor.PutInt(key, value);
            return editor.Commit();
        }

        public static bool SetBoolPreference(string ns, string key, bool value)
        {
            var editor = Prefs(ns).Edit();
            editor.PutBoolean(key, value);
            return editor.Commit();
        }

        public static string GetAppDataDirectoryPath()
        {
            return FileUtils.GetAppDataDirectoryPath();
        }

        /// <summary>Copies the file to tempPath and asks another app to show it (a VIEW intent of the copy).</summary>
        public static bool OpenFileInOtherApp(Android.App.Activity activity, string srcFilePath, string tempPath, string extension)
        {
            // If the copy fails, nothing is started and false is returned.
            if (!FileUtils.CopyFile(srcFilePath, tempPath, true, false, true))
                return false;
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("file://" + tempPath));
            activity.StartActivity(intent);
            return true;
        }

        public static void OpenAppInPlayStore(Android.App.Activity activity)
        {
            // Opens the Play Store page for this app's package through whichever app handles an
            // https VIEW intent.
            var url = "https://play.google.com/store/apps/details?id=" + activity.PackageName;
            activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
        }
    }
}
