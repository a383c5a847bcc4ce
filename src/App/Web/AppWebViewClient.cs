using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Net.Http;
using Android.Webkit;
using AppLib;
using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;

namespace App.Web
{
    /// <summary>
    /// Web view client that decides which navigations stay in the web view and which go to the
    /// fragment's external handler, and forwards page events and load errors to optional callbacks.
    /// </summary>
    internal class AppWebViewClient : SystemWebViewClient
    {
        public OnInternetError InternetErrorCallback;
        public OnPageStart PageStartCallback;
        public OnPageFinish PageFinishCallback;
        public AppWebFragment WebFragment;

        private string _baseUrl;
        private string _loginUrl;
        private string _defaultDownloadFileName;
        private string _fileDownloadTitle;
        private List<string> _urlSchemes;

        public string GetBaseUrl()
        {
            return _baseUrl;
        }

        public void SetBaseUrl(string e)
        {
            _baseUrl = e;
        }

        public string GetLoginUrl()
        {
            return _loginUrl;
        }

        public void SetLoginUrl(string e)
        {
            _loginUrl = e;
        }

        public string GetDefaultDownloadFileName()
        {
            return _defaultDownloadFileName;
        }

        public void SetDefaultDownloadFileName(string e)
        {
            _defaultDownloadFileName = e;
        }

        public string GetFileDownloadTitle()
        {
            return _fileDownloadTitle;
        }

        public void SetFileDownloadTitle(string e)
        {
            _fileDownloadTitle = e;
        }

        public List<string> GetUrlSchemes()
        {
            return _urlSchemes;
        }

        public void SetUrlSchemes(List<string> e)
        {
            _urlSchemes = e;
        }

        public AppWebViewClient(SystemWebViewEngine e, AppWebFragment v) : base(e)
        {
            WebFragment = v;
        }

        /// <summary>
        /// Returns false to let the web view load the link itself, true when the link was handed to
        /// WebFragment instead.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView e, string v)
        {
            // first look for the scheme
            var handle = v.Contains("://");
            // if no scheme then check for custom scheme
            if (!handle && _urlSchemes != null) foreach (var t in _urlSchemes)
                if (v.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                {
                    handle = true;
                    break;
                }

            // Links ending in .apk (with trailing slash variants) are never loaded in place, so
            // package downloads always reach the external handler.
            if (handle)
                if (v.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) ||
                    v.EndsWith(".apk/", StringComparison.OrdinalIgnoreCase) ||
                    v.EndsWith(".apk?/", StringComparison.OrdinalIgnoreCase) ||
                    v.EndsWith(".apk//", StringComparison.OrdinalIgnoreCase) ||
                    v.EndsWith("{unreadable-suffix-5}", StringComparison.OrdinalIgnoreCase) ||
                    v.EndsWith("{unreadable-suffix-6}", StringComparison.OrdinalIgnoreCase) ||
                    v.EndsWith("{unreadable-suffix-7}", StringComparison.OrdinalIgnoreCase))
                    handle = false;

            if (handle)
                return false;

            // With no fragment the link is still reported as handled, so it is dropped rather than
            // loaded.
            if (WebFragment != null)
                WebFragment.OpenExternalUrl(v);
            return true;
        }

        /// <summary>
        /// Same rules as the string overload, applied to the request's URL text; keep both in step.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView e, IWebResourceRequest v)
        {
            var u = v.Url.ToString();
            // first look for the scheme
            var handle = u.Contains("://");
            // if no scheme then check for custom scheme
            if (!handle && _urlSchemes != null) foreach (var t in _urlSchemes)
                if (u.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                {
                    handle = true;
                    break;
                }

            if (handle)
                if (u.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) ||
                    u.EndsWith(".apk/", StringComparison.OrdinalIgnoreCase) ||
                    u.EndsWith(".apk?/", StringComparison.OrdinalIgnoreCase) ||
                    u.EndsWith(".apk//", StringComparison.OrdinalIgnoreCase) ||
                    u.EndsWith("{unreadable-suffix-5}", StringComparison.OrdinalIgnoreCase) ||
                    u.EndsWith("{unreadable-suffix-6}", StringComparison.OrdinalIgnoreCase) ||
                    u.EndsWith("{unreadable-suffix-7}", StringComparison.OrdinalIgnoreCase))
                    handle = false;

            if (handle)
                return false;

            if (WebFragment != null)
                WebFragment.OpenExternalUrl(u);

            return true;
        }

        /// <summary>
        /// The callback receives the URL of the failed request before base handling runs.
        /// </summary>
        public override void OnReceivedError(WebView e, IWebResourceRequest v, WebResourceError x)
        {
            if (InternetErrorCallback != null) InternetErrorCallback(v.Url.ToString());

            base.OnReceivedError(e, v, x);
        }

        /// <summary>
        /// Every certificate error cancels the load; the page is never shown over a failing
        /// certificate.
        /// </summary>
        public override void OnReceivedSslError(WebView e, SslErrorHandler v, SslError x)
        {
            v.Cancel();
        }

        public override void OnPageStarted(WebView e, string v, Bitmap x)
        {
            base.OnPageStarted(e, v, x);
            if (PageStartCallback != null)
                PageStartCallback(v);
        }

        public override void OnPageFinished(WebView e, string v)
        {
            base.OnPageFinished(e, v);
            if (PageFinishCallback != null)
                PageFinishCallback(v);
        }

        /// <summary>
        /// Returning null lets every request load normally.
        /// </summary>
        public override WebResourceResponse ShouldInterceptRequest(WebView e, string v)
        {
            return null;
        }
    }
}
