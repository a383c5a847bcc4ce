/*
 * Decides which navigations a Cordova system web view loads itself and which it hands to the
 * hosting fragment, and passes page start, page finish and load-error events to delegates set by
 * its owner. Both URL-loading overloads use the same rule. URLs containing "://" or starting with
 * a listed custom prefix stay in the view, unless they end in an .apk-style suffix. Every other
 * URL goes to OpenExternalUrl. The URL, file name and title settings are only stored and returned
 * here.
 */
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
    internal class AppWebViewClient : SystemWebViewClient
    {
        /// <summary>
        /// Optional delegates invoked from the matching WebView events; each one is skipped when
        /// null.
        /// </summary>
        public OnInternetError InternetErrorCallback;
        public OnPageStart PageStartCallback;
        public OnPageFinish PageFinishCallback;
        public AppWebFragment WebFragment;

        private string _baseUrl;
        private string _loginUrl;
        private string _defaultDownloadFileName;
        private string _fileDownloadTitle;
        /// <summary>
        /// Prefixes checked case-insensitively, only against URLs that lack "://"; when null, no
        /// such URL stays in the view.
        /// </summary>
        private List<string> _urlSchemes;

        public string GetBaseUrl()
        {
            return _baseUrl;
        }

        public void SetBaseUrl(string value)
        {
            _baseUrl = value;
        }

        public string GetLoginUrl()
        {
            return _loginUrl;
        }

        public void SetLoginUrl(string value)
        {
            _loginUrl = value;
        }

        public string GetDefaultDownloadFileName()
        {
            return _defaultDownloadFileName;
        }

        public void SetDefaultDownloadFileName(string value)
        {
            _defaultDownloadFileName = value;
        }

        public string GetFileDownloadTitle()
        {
            return _fileDownloadTitle;
        }

        public void SetFileDownloadTitle(string value)
        {
            _fileDownloadTitle = value;
        }

        public List<string> GetUrlSchemes()
        {
            return _urlSchemes;
        }

        public void SetUrlSchemes(List<string> value)
        {
            _urlSchemes = value;
        }

        public AppWebViewClient(SystemWebViewEngine engine, AppWebFragment fragment) : base(engine)
        {
            WebFragment = fragment;
        }

        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            // first look for the scheme
            var handle = url.Contains("://");
            // if no scheme then check for custom scheme
            if (!handle && _urlSchemes != null) foreach (var t in _urlSchemes)
                if (url.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                {
                    handle = true;
                    break;
                }

            // Package downloads are pulled out of in-view loading even when their scheme matched,
            // so they reach the external handler.
            if (handle)
                if (url.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(".apk/", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(".apk?/", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(".apk//", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("{unreadable-suffix-5}", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("{unreadable-suffix-6}", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("{unreadable-suffix-7}", StringComparison.OrdinalIgnoreCase))
                    handle = false;

            if (handle)
                return false;

            // The navigation is reported as handled even when there is no fragment, so the view
            // does not load it.
            if (WebFragment != null)
                WebFragment.OpenExternalUrl(url);
            return true;
        }

        /// <summary>
        /// Applies the same decision as the string overload to the URL of the request-based
        /// callback.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            var url = request.Url.ToString();
            // first look for the scheme
            var handle = url.Contains("://");
            // if no scheme then check for custom scheme
            if (!handle && _urlSchemes != null) foreach (var t in _urlSchemes)
                if (url.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                {
                    handle = true;
                    break;
                }

            if (handle)
                if (url.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(".apk/", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(".apk?/", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(".apk//", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("{unreadable-suffix-5}", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("{unreadable-suffix-6}", StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith("{unreadable-suffix-7}", StringComparison.OrdinalIgnoreCase))
                    handle = false;

            if (handle)
                return false;

            if (WebFragment != null)
                WebFragment.OpenExternalUrl(url);

            return true;
        }

        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            // The callback gets the failing request's URL before the base class's own error
            // handling runs.
            if (InternetErrorCallback != null) InternetErrorCallback(request.Url.ToString());

            base.OnReceivedError(view, request, error);
        }

        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
        {
            // Any certificate error cancels the load; the base implementation is not called.
            handler.Cancel();
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            // The base handling runs first, and then the optional callback runs with the same URL.
            base.OnPageStarted(view, url, favicon);
            if (PageStartCallback != null)
                PageStartCallback(url);
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            if (PageFinishCallback != null)
                PageFinishCallback(url);
        }

        public override WebResourceResponse ShouldInterceptRequest(WebView view, string url)
        {
            // Returning null lets the web view fetch every resource itself; the base
            // implementation is not called.
            return null;
        }
    }
}
