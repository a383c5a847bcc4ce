using System.IO;
using System.Text.Json;
using Android.Content;
using AppLib;
using PxtDroidCore;

namespace App
{
    /// <summary>The app's Application: reads the settings, opens the database and builds the shared state.</summary>
    public class MainApplication : PxtDroidCore.Application
    {
        public AppSettings Settings { get; private set; }

        public override void OnCreate()
        {
            base.OnCreate();
            Settings = AppSettings.Load(this);
            var dal = new InstituteDal();
            dal.InitializeDb();
            MainAppState = new ApplicationState
            {
                ApiUrl = Settings.ApiUrl,
                AppInternalVersion = Settings.AppInternalVersion,
                InstCode = Settings.InstCode,
                InstTitle = Settings.InstTitle,
                StorageUrl = Settings.StorageUrl,
                MessageStorageId = Settings.MessageStorageId,
                VolatileStorageId = Settings.VolatileStorageId,
                InstDal = dal
            };
        }
    }

    /// <summary>
    /// The app's settings: app-settings.json in the app data folder when present (the host writes it to point the
    /// app at its server), else the defaults shipped with the app as an asset (src/Assets/app-settings.json).
    /// </summary>
    public class AppSettings
    {
        public const string FileName = "app-settings.json";

        public string ApiUrl { get; set; }
        public string StorageUrl { get; set; }
        public string MessageStorageId { get; set; }
        public string VolatileStorageId { get; set; }
        public string InstCode { get; set; }
        public string InstTitle { get; set; }
        public int AppInternalVersion { get; set; }
        public int PackVersion { get; set; }
        public string HomePageName { get; set; }
        public string TrackingPageId { get; set; }
        public string ContentUrl { get; set; }
        public string ThemeUrl { get; set; }
        public string PortalUrl { get; set; }

        public static AppSettings Load(Context context)
        {
            string path = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), FileName);
            using (var stream = File.Exists(path) ? File.OpenRead(path) : context.Assets.Open(FileName))
                return JsonSerializer.Deserialize<AppSettings>(stream);
        }
    }
}
