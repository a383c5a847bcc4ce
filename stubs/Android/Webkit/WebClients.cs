// Stand-in for Android's web view callbacks and their arguments (Android.Webkit.WebViewClient, WebChromeClient,
// WebResourceResponse, IWebResourceRequest, WebResourceError, SslErrorHandler; Android.Net.Http.SslError).
// The defaults do what Android's do: load links in place, intercept nothing, cancel on certificate errors.
using System.IO;
using Android.Graphics;
using Android.Net.Http;

namespace Android.Webkit
{
    public class WebViewClient
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) { return false; }

        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return ShouldOverrideUrlLoading(view, request.Url.ToString());
        }

        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url) { return null; }
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error) { handler.Cancel(); }
    }

    public class WebChromeClient
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public class WebResourceResponse
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data)
        {
            MimeType = mimeType;
            Encoding = encoding;
            Data = data;
        }

        public string MimeType { get; }
        public string Encoding { get; }
        public Stream Data { get; }
    }

    public class WebResourceError
    {
        public WebResourceError(string description) { Description = description; }
        public string Description { get; }
    }

    // Host side: Cancelled tells what the client decided.
    public class SslErrorHandler
    {
        public bool Cancelled { get; private set; }
        /// <summary>
        /// Only Cancel exists here; Android's handler also has Proceed, which loads the page
        /// despite the certificate error.
        /// </summary>
        public void Cancel() { Cancelled = true; }
    }
}

namespace Android.Net.Http
{
    public class SslError
    {
        public const int SslUntrusted = 3;

        public SslError(int primaryError, string url)
        {
            PrimaryError = primaryError;
            Url = url;
        }

        public int PrimaryError { get; }
        public string Url { get; }
    }
}
