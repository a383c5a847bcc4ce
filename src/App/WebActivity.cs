/*
 * Shows the portal URL from the app settings in a PortalFragment, starting with an empty
 * whitelist. OnCreate attaches the fragment synchronously, wires its web view and callbacks, and
 * loads the page. The callbacks record the progress and the last started and finished URLs in
 * public properties, make the browser visible when a page finishes, and on a load error show a
 * toast and switch to the error page.
 */
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using AppLib;

namespace App
{
    /// <summary>The institute's web portal in AppWebFragment; a logout from the page closes it.</summary>
    public class WebActivity : PxtDroidCore.Activity
    {
        PortalFragment fragment;

        public AppWebFragment Fragment => fragment;
        public int Progress { get; private set; }
        public string StartedUrl { get; private set; }
        public string FinishedUrl { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.web);
            fragment = new PortalFragment { AppUrl = ((MainApplication)Application).Settings.PortalUrl, WhiteListedUrls = new List<string>() };
            SupportFragmentManager.BeginTransaction().Add(Resource.Id.web_layout, fragment).CommitNow();
            fragment.FragmentView = FindViewById<View>(Resource.Id.web_layout);
            fragment.Initialize(fragment.FragmentView, Resource.Id.web_webview,
                p => Progress = p, OnInternetError, url => StartedUrl = url, OnPageFinish);
            fragment.LoadUrl();
        }

        void OnInternetError(string url)
        {
            // str_page_load_error is a format string that takes the failed URL as its only
            // argument.
            ShowToast(string.Format(Resources.GetString(Resource.String.str_page_load_error), url), ToastLength.Long, GravityFlags.Center);
            fragment.SetErrorPage();
        }

        /// <summary>Back goes back in the page's history; with none left it closes the portal.</summary>
        public override void OnBackPressed()
        {
            // The web view is looked up by id on every press. CanGoBack is false on the first
            // page, so Back then falls through to the default handling, which finishes the
            // activity.
            if (FindViewById<Android.Webkit.WebView>(Resource.Id.web_webview).CanGoBack())
                fragment.GoBack();
            else
                base.OnBackPressed();
        }

        void OnPageFinish(string url)
        {
            FinishedUrl = url;
            fragment.SetBrowserVisibility(ViewStates.Visible);
        }

        class PortalFragment : AppWebFragment
        {
            public override void OnLogoutInitiated()
            {
                // RunOnUiThread runs Finish at once when called on the UI thread, and otherwise
                // posts it there.
                RootActivity.RunOnUiThread(RootActivity.Finish);
            }
        }
    }
}
