/*
 * Callback types through which web fragments report load progress, load errors, page start and
 * finish, and home-page load, along with service replies and per-post download percentages.
 */
using Android.Content;

namespace AppLib
{
    public delegate void OnProgressChanged(int progress);
    public delegate void OnInternetError(string url);
    public delegate void OnPageStart(string url);
    public delegate void OnPageFinish(string url);
    public delegate void OnHomePageLoaded();
    public delegate bool ApiCallback(string action, int code, Intent intent);
    public delegate void OnPostDownloadProgress(string postId, int percent);
}
