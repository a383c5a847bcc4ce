// Stand-in for Android's web view (Android.Webkit.WebView, WebSettings, CookieManager). LoadUrl runs the client's
// page-started, intercept and page-finished calls and the chrome client's progress; a page nobody intercepts is
// fetched for real with HttpClient when its URL is http(s), read from the app's assets for file:///android_asset/.
// The host taps links through NavigateFromPage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using Android.Content;
using Android.Net.Http;
using Android.Views;

namespace Android.Webkit
{
    public class WebView : View
    {
        readonly List<string> history = new List<string>();
        WebViewClient client;
        WebChromeClient chrome;
        CancellationTokenSource loading;
        bool stopped;
        SslPolicyErrors sslErrors;
        bool loadingNow;
        (string, bool)? next;
        internal int FetchTimeoutMs = 30000;
        // The app's assets, as Android serves them to a web view.
        const string AssetPrefix = "file:///android_asset/";

        public WebView(Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        // Host side: the last page's body (the intercepted response or the fetched one); null when nothing loaded.
        public byte[] CurrentContent { get; private set; }
        public WebViewClient WebViewClient => client;
        public WebChromeClient WebChromeClient => chrome;

        public void SetWebViewClient(WebViewClient c) { client = c; }
        public void SetWebChromeClient(WebChromeClient c) { chrome = c; }

        public void LoadUrl(string url) { Load(url, true); }

        public bool CanGoBack() { lock (history) return history.Count > 1; }

        public void GoBack()
        {
            string previous;
            lock (history)
            {
                if (history.Count < 2) return;
                history.RemoveAt(history.Count - 1);
                previous = history[history.Count - 1];
            }
            Load(previous, false);
        }

        public void ClearHistory()
        {
            lock (history)
            {
                history.Clear();
                if (Url != null) history.Add(Url);
            }
        }

        public void StopLoading()
        {
            stopped = true;
            loading?.Cancel();
        }

        // Host side: a link tapped in the page. The client may take the URL (ShouldOverrideUrlLoading true);
        // otherwise the page is loaded here. Returns whether the web view loaded it.
        public bool NavigateFromPage(string url)
        {
            if (client != null && client.ShouldOverrideUrlLoading(this, new ResourceRequest(url))) return false;
            LoadUrl(url);
            return true;
        }

        // Host side (also used by a real fetch): a certificate error on url goes to the client's OnReceivedSslError.
        // Returns whether the client cancelled the load.
        public bool RaiseSslError(string url)
        {
            var handler = new SslErrorHandler();
            if (client != null) client.OnReceivedSslError(this, handler, new SslError(SslError.SslUntrusted, url));
            return handler.Cancelled;
        }

        void Load(string url, bool record)
        {
            if (url == null) return;
            // As on Android, a load asked for by a client's call during a load starts once that one has finished.
            if (loadingNow) { next = (url, record); return; }
            loadingNow = true;
            try { Run(url, record); }
            finally { loadingNow = false; }
            if (next is (string, bool) n) { next = null; Load(n.Item1, n.Item2); }
        }

        void Run(string url, bool record)
        {
            Url = url;
            CurrentContent = null;
            stopped = false;
            if (record)
                lock (history)
                    if (history.Count == 0 || history[history.Count - 1] != url) history.Add(url);
            client?.OnPageStarted(this, url, null);
            chrome?.OnProgressChanged(this, 10);
            var response = client?.ShouldInterceptRequest(this, url);
            if (response != null)
            {
                using (var ms = new MemoryStream())
                {
                    response.Data?.CopyTo(ms);
                    CurrentContent = ms.ToArray();
                }
            }
            else if (url.StartsWith(AssetPrefix, StringComparison.Ordinal))
            {
                try { CurrentContent = File.ReadAllBytes(Path.Combine(Android.App.Device.AssetsDirectory, url.Substring(AssetPrefix.Length))); }
                catch (IOException e) { client?.OnReceivedError(this, new ResourceRequest(url), new WebResourceError(e.Message)); }
            }
            else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                     url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                Fetch(url);
            chrome?.OnProgressChanged(this, 50);
            chrome?.OnProgressChanged(this, 100);
            client?.OnPageFinished(this, url);
        }

        void Fetch(string url)
        {
            using (var cts = loading = new CancellationTokenSource(FetchTimeoutMs))
            {
                try
                {
                    sslErrors = SslPolicyErrors.None;
                    try
                    {
                        CurrentContent = Get(url, cts.Token);
                    }
                    catch (HttpRequestException) when (sslErrors != SslPolicyErrors.None)
                    {
                        RaiseSslError(url);
                    }
                }
                catch (Exception e)
                {
                    if (!stopped) client?.OnReceivedError(this, new ResourceRequest(url), new WebResourceError(e.Message));
                }
            }
            loading = null;
        }

        byte[] Get(string url, CancellationToken token)
        {
            var cookies = CookieManager.Instance;
            var handler = new HttpClientHandler
            {
                UseCookies = cookies.AcceptCookie(),
                CookieContainer = cookies.Jar,
                ServerCertificateCustomValidationCallback = (m, c, ch, e) =>
                {
                    sslErrors = e;
                    return e == SslPolicyErrors.None;
                }
            };
            using (var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan })
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (Settings.UserAgentString != null) request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgentString);
                using (var response = http.Send(request, token))
                using (var ms = new MemoryStream())
                {
                    response.Content.ReadAsStream(token).CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        class ResourceRequest : IWebResourceRequest
        {
            public ResourceRequest(string url) { Url = Android.Net.Uri.Parse(url); }
            public Android.Net.Uri Url { get; }
        }
    }

    public enum CacheModes
    {
        Default = -1
    }

    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public CacheModes CacheMode { get; set; } = CacheModes.Default;
        // Sent as the User-Agent of the web view's fetches when set.
        public string UserAgentString { get; set; }
    }

    // One cookie store for every web view of the process, as Android's is.
    public class CookieManager
    {
        bool accept = true;
        internal readonly CookieContainer Jar = new CookieContainer();

        public static CookieManager Instance { get; } = new CookieManager();

        public bool AcceptCookie() { return accept; }
        public void SetAcceptCookie(bool value) { accept = value; }
        // Third-party cookies are not told apart here; the setting is accepted and has no further effect.
        public void SetAcceptThirdPartyCookies(WebView view, bool value) { }
    }
}
