/*
 * Sets up a WebView, which must be assigned before InitViewer runs: it accepts cookies, enables
 * JavaScript and DOM storage, then loads the URL from an intent extra.
 */
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Webkit;
using System;

namespace AppLib
{
    public class DocViewerBase : AppCompatActivity
    {
        public WebView WebView { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public void InitViewer()
        {
            String url;

            CookieManager.Instance.SetAcceptCookie(true);

            // Third-party cookie control exists only from API 21, so older devices skip that call.
            if ((int) Android.OS.Build.VERSION.SdkInt >= 21)
            {
                CookieManager.Instance.SetAcceptThirdPartyCookies(WebView, true);
            }

            WebView.Settings.JavaScriptEnabled = true;

            WebView.Settings.DomStorageEnabled = true;

            WebView.SetWebViewClient(new WebViewClient());

            WebView.SetWebChromeClient(new WebChromeClient());

            url = Intent.GetStringExtra(global::Resources.StringDecoder.DecodeString(634));
            // A missing or empty extra leaves the view with nothing loaded.
            if (String.IsNullOrEmpty(url))
            {
                return;
            }

            WebView.LoadUrl(url);
        }
    }
}
