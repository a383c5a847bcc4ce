/*
 * Holds the values that screens and services share: API and storage settings, the institute's data
 * access, the web requests used for syncing, and per-post download progress. The constructor
 * creates the temp, message-file and thumbnail folders under the app data directory, so those
 * paths both exist and are set once an instance exists. The registered user is read fresh from
 * shared preferences on each call rather than kept here.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace PxtDroidCore
{
    /// <summary>Settings and run-time state shared by the app's screens and services.</summary>
    public class ApplicationState
    {
        /// <summary>
        /// A ConcurrentDictionary lets UpdatePostProgress run on any thread while PostProgress is
        /// read; PostProgress returns this same dictionary behind a read-only interface.
        /// </summary>
        readonly ConcurrentDictionary<string, int> postProgress = new ConcurrentDictionary<string, int>();

        public string ApiUrl { get; set; }
        public int AppInternalVersion { get; set; }
        public string InstCode { get; set; }
        public string InstTitle { get; set; }
        public string StorageUrl { get; set; }
        public string MessageStorageId { get; set; }
        public string VolatileStorageId { get; set; }
        public string TempStoragePath { get; set; }
        public string MessageFilesPath { get; set; }
        public string ThumbnailImagesPath { get; set; }
        public DataAccessLayer InstDal { get; set; }

        /// <summary>
        /// volatile makes a value set by one thread visible to others at once; it does not make a
        /// check followed by a set atomic.
        /// </summary>
        public volatile bool IsMsgSyncCallInProgress;
        public ControlledWebRequest WebRequestSyncService { get; set; } = new ControlledWebRequest();
        public ControlledWebRequest WebRequestFileSync { get; set; } = new ControlledWebRequest();
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string BeingDownloadedPostId { get; set; } = string.Empty;
        public int BeingDownloadedState { get; set; }

        /// <summary>Last download state reported for each post (see Post.State).</summary>
        public IReadOnlyDictionary<string, int> PostProgress => postProgress;

        /// <summary>The storage folders default to folders of the app data directory, created here.</summary>
        public ApplicationState()
        {
            var root = FileUtils.GetAppDataDirectoryPath();
            // Directory.CreateDirectory does nothing if the folder already exists and returns its
            // DirectoryInfo either way, so FullName is the absolute path; it throws if the folder
            // cannot be created.
            TempStoragePath = Directory.CreateDirectory(Path.Combine(root, "temp")).FullName;
            MessageFilesPath = Directory.CreateDirectory(Path.Combine(root, "msgfiles")).FullName;
            ThumbnailImagesPath = Directory.CreateDirectory(Path.Combine(root, "thumbnails")).FullName;
        }

        public void UpdatePostProgress(string postId, int percent)
        {
            // A null or empty post id is ignored; a repeated id overwrites its earlier value, so
            // 40 followed by 75 leaves 75.
            if (!string.IsNullOrEmpty(postId))
                postProgress[postId] = percent;
        }

        /// <summary>The registered user, as the web page stores it when it starts the message service.</summary>
        public RegUserInfo GetRegisteredUserInfo()
        {
            // Each value falls back to empty when its preference is not stored, so an unregistered
            // user gives an empty MobileNo and Key rather than null.
            return new RegUserInfo
            {
                MobileNo = PlatformUtils.GetStringPreference(FConstants.prefNameSpace, FConstants.keyClientDataSource, string.Empty),
                Key = PlatformUtils.GetStringPreference(FConstants.prefNameSpace, FConstants.keyClientDataStore, string.Empty)
            };
        }
    }

    public class RegUserInfo
    {
        public string MobileNo { get; set; }
        public string Key { get; set; }
    }
}
