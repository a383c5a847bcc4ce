/*
 * Builds the start screen. OnCreate copies the settings and app state into a MainFragment,
 * attaches it synchronously, wires its web view and home-page callback, and then hands off to
 * LoadContent. LoadContent unpacks or downloads the content before loading the page.
 * OnHomePageLoaded makes the browser visible and sets HomePageLoaded. Between OnResume and OnPause
 * a broadcast receiver listens for the services' server-command and unread-count actions, so each
 * registration must be matched by the unregistration in OnPause. The four Get...Intent overrides
 * name the activities that show documents and compose text, gallery photo and file messages.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AppLib;

namespace App
{
    /// <summary>The app's start screen: the institute's web content in ErpAppWebFragment.</summary>
    public class MainActivity : PxtDroidCore.Activity
    {
        ErpAppWebFragment fragment;
        AppServiceBroadcastReceiver serviceReceiver;

        /// <summary>Set by the fragment's home-page-loaded handler.</summary>
        public bool HomePageLoaded { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.main);
            var app = (MainApplication)Application;
            var s = app.Settings;
            var state = app.MainAppState;
            fragment = new MainFragment
            {
                PackVersion = s.PackVersion,
                HomePageName = s.HomePageName,
                ApiUrl = state.ApiUrl,
                InstTitle = state.InstTitle,
                InstCode = state.InstCode,
                TrackingPageId = s.TrackingPageId,
                AppInternalVersion = state.AppInternalVersion,
                StorageUrl = state.StorageUrl,
                VolatileStorageId = state.VolatileStorageId,
                TempStoragePath = state.TempStoragePath
            };
            // CommitNow attaches the fragment synchronously, so its view exists before
            // FindViewById and Initialize run on the next lines; a plain Commit would attach it
            // later.
            SupportFragmentManager.BeginTransaction().Add(Resource.Id.main_layout, fragment).CommitNow();
            fragment.FragmentView = FindViewById<View>(Resource.Id.main_layout);
            // Initialize receives the layout view, the web view's id, and OnHomePageLoaded as the
            // callback that later shows the browser.
            fragment.Initialize(fragment.FragmentView, Resource.Id.main_webview, OnHomePageLoaded);
            // LoadContent is async void, so OnCreate returns before the content is ready, and an
            // exception thrown inside it is not passed back here.
            LoadContent(s);
        }

        /// <summary>Uses the content already unpacked; otherwise downloads it (and the theme) first.</summary>
        async void LoadContent(AppSettings s)
        {
            fragment.PrepareResources();
            // If PrepareResources found the content, no download runs and the error stays empty;
            // otherwise LoadThemeAsync's result is treated as an error text, and an empty result
            // shows no toast.
            string error = fragment.ResourcePrepared ? "" : await fragment.LoadThemeAsync(s.ContentUrl, s.ThemeUrl, null);
            if (!string.IsNullOrEmpty(error))
                RunOnUiThread(() => ShowToast(error, ToastLength.Long, GravityFlags.Center));
            // RunOnUiThread makes the last steps run on the UI thread, whichever thread the await
            // resumed on. After a download PrepareResources is tried again, and LoadUrl runs even
            // when the download reported an error.
            RunOnUiThread(() =>
            {
                if (!fragment.ResourcePrepared)
                    fragment.PrepareResources();
                fragment.LoadUrl();
            });
        }

        /// <summary>While shown, the services' messages for the user (server commands, unread count) are toasted.</summary>
        protected override void OnResume()
        {
            base.OnResume();
            // A new receiver is made on every resume; its callback returns true for every action.
            serviceReceiver = new AppServiceBroadcastReceiver(this, (action, code, intent) => true);
            var filter = new IntentFilter("MSGISERVERCOMMAND");
            filter.AddAction("MSGIUNREADMSGCOUNT");
            RegisterReceiver(serviceReceiver, filter);
        }

        protected override void OnPause()
        {
            // Unregisters the receiver made by the last OnResume; in the activity lifecycle
            // OnPause only follows OnResume, so the field is always set by then.
            UnregisterReceiver(serviceReceiver);
            base.OnPause();
        }

        void OnHomePageLoaded()
        {
            fragment.SetBrowserVisibility(ViewStates.Visible);
            HomePageLoaded = true;
        }

        /// <summary>The page's callAlert closes the app.</summary>
        class MainFragment : ErpAppWebFragment
        {
            public override void InitExit() { RootActivity.Finish(); }
        }

        /// <summary>
        /// Each override returns an explicit intent for one of this app's activities in
        /// MessageActivities.cs.
        /// </summary>
        public override Intent GetDocViewerIntent() { return new Intent(this, typeof(DocViewerActivity)); }
        public override Intent GetTextMessageIntent() { return new Intent(this, typeof(TextMessageActivity)); }
        public override Intent GetGalleryPhotoMessageIntent() { return new Intent(this, typeof(GalleryPhotoMessageActivity)); }
        public override Intent GetFileMessageIntent() { return new Intent(this, typeof(FileMessageActivity)); }
    }
}
