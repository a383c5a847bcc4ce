/*
 * Drives the app's two web shells and its Cordova plugin actions on the Device platform.
 * WebActivity with AppWebFragment shows the portal URL from the settings, while MainActivity loads
 * local content downloaded from the host's server. Plugin actions are sent through the main web
 * view's PluginManager, and the callback result is awaited. Each test starts the app after
 * Device.Reset but shares TestHost's server and the files in DataDirectory, so tests that need a
 * clean folder delete it themselves. Encoded names come from DecodeString, and some action names
 * are opaque strings; both are used as given.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;
using App;
using AppLib;
using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;
using PxtDroidCore;
using Xunit;
using static Resources.StringDecoder;

namespace Tests
{
    public class WebTests : IClassFixture<TestHost>
    {
        readonly TestHost host;
        readonly MainApplication app;

        /// <summary>
        /// Settings are not rewritten here, so the app reads the file TestHost wrote, with its
        /// portal and content URLs.
        /// </summary>
        public WebTests(TestHost host)
        {
            this.host = host;
            Device.WaitForIdle(30000);
            Device.Reset();
            app = host.StartApp();
        }

        /// <summary>
        /// Joins the given parts under DataDirectory; with no parts it returns DataDirectory
        /// itself.
        /// </summary>
        string Docs(params string[] parts) { return Path.Combine(new[] { Device.DataDirectory }.Concat(parts).ToArray()); }

        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// Returns null when no intent has been started yet; the lock guards against intents added
        /// from other threads.
        /// </summary>
        static Intent LastIntent() { lock (Device.StartedIntents) return Device.StartedIntents.LastOrDefault(); }

        static WebActivity LaunchWeb() { return (WebActivity)Device.Launch(typeof(WebActivity)); }

        static SystemWebView View(Android.App.Activity a, int id) { return a.FindViewById<SystemWebView>(id); }

        /// <summary>
        /// The home page finishes loading after Launch returns, so this spins for up to 30 seconds
        /// on HomePageLoaded before any plugin call.
        /// </summary>
        static MainActivity LaunchMain()
        {
            var main = (MainActivity)Device.Launch(typeof(MainActivity));
            Assert.True(SpinWait.SpinUntil(() => main.HomePageLoaded, 30000), "home-page-loaded handler did not run");
            return main;
        }

        /// <summary>
        /// Sends the action under the service name from DecodeString(42), with callback id "cb" and
        /// a JSON array of arguments. It returns without waiting for the result.
        /// </summary>
        static CallbackContext Exec(MainActivity main, string action, string args)
        {
            return View(main, Resource.Id.main_webview).CordovaWebView.PluginManager.Exec(DecodeString(42), action, "cb", args);
        }

        /// <summary>
        /// Waits up to 15 seconds, requires an Ok status and returns the result message as JSON
        /// text, e.g. "[]" for no data.
        /// </summary>
        static string Call(MainActivity main, string action, string args)
        {
            var r = Exec(main, action, args).WaitForResult(15000);
            Assert.NotNull(r);
            Assert.Equal(PluginResult.Status.Ok, r.ResultStatus);
            return r.Message;
        }

        // Remote web shell (WebActivity + AppWebFragment)

        [Fact]
        public void PortalLoadsWithCallbacksAndExitAppFromPageLogsOut()
        {
            // The portal must be fully loaded at launch: started and finished URLs equal
            // PortalUrl, progress is 100, and the content is the index.html body TestHost added.
            var web = LaunchWeb();
            var view = View(web, Resource.Id.web_webview);
            string portal = host.Settings.PortalUrl;
            Assert.Equal(portal, web.StartedUrl);
            Assert.Equal(portal, web.FinishedUrl);
            Assert.Equal(100, web.Progress);
            Assert.Equal("<html><body>home</body></html>", Encoding.UTF8.GetString(view.CurrentContent));
            Assert.Equal(ViewStates.Visible, view.Visibility);
            Assert.True(view.Settings.JavaScriptEnabled);
            Assert.Equal("USERAGENTHERD", view.Settings.UserAgentString);
            Assert.IsType<AppWebChromeClient>(view.WebChromeClient);

            // ExitApp through the File service must finish the activity without answering the
            // callback.
            var cb = view.CordovaWebView.PluginManager.Exec("File", "ExitApp", "cb", "[]");
            Assert.True(web.IsFinishing, "ExitApp did not reach OnLogoutInitiated");
            Assert.Empty(cb.Results);
        }

        [Fact]
        public void PortalLoadRefreshBackKeyHistoryAndExternalUrl()
        {
            var web = LaunchWeb();
            var f = web.Fragment;
            var view = View(web, Resource.Id.web_webview);
            // AddResource returns the stored name; storing again under that name below changes the
            // content without changing the URL.
            string name = host.Server.AddResource(Encoding.UTF8.GetBytes("v1"));
            string page = host.Server.StorageUrl + "web/" + name;

            f.LoadUrl(page);
            Assert.Equal("v1", Encoding.UTF8.GetString(view.CurrentContent));
            Assert.Equal(page, web.FinishedUrl);
            host.Server.AddResource(Encoding.UTF8.GetBytes("v2"), name);
            // Refresh reloads the same URL, so the second content shows it was fetched again.
            f.Refresh();
            Assert.Equal(page, view.Url);
            Assert.Equal("v2", Encoding.UTF8.GetString(view.CurrentContent));

            // With history, Back returns to the portal and keeps the activity open.
            web.OnBackPressed();
            Assert.Equal(host.Settings.PortalUrl, web.FinishedUrl);
            Assert.False(web.IsFinishing);
            f.LoadUrl(page);
            // After ClearHistory, GoBack has nothing to go back to and stays on the page. An empty
            // URL then loads the portal again.
            f.ClearHistory();
            f.GoBack();
            Assert.Equal(page, view.Url);
            f.LoadUrl("");
            Assert.Equal(host.Settings.PortalUrl, web.StartedUrl);

            f.OpenExternalUrl("https://example.org/x");
            Assert.Equal(Intent.ActionView, LastIntent().Action);
            Assert.Equal("https://example.org/x", LastIntent().Data.ToString());

            // With no history left, Back finishes the activity.
            f.ClearHistory();
            web.OnBackPressed();
            Assert.True(web.IsFinishing, "Back with no history left the portal open");
        }

        [Theory]
        [InlineData("{base}page", true)]
        [InlineData("exapp:open", true)]
        [InlineData("{base}setup.apk", false)]
        [InlineData("{base}setup.APK/", false)]
        [InlineData("mailto:office@example.org", false)]
        [InlineData("geo:0,0", false)]
        public void PortalLinksAreRoutedByTheirForm(string link, bool staysInView)
        {
            var web = LaunchWeb();
            // The whitelist entry differs in case from the "exapp:" link, so that link staying in
            // view shows the match ignores case.
            web.Fragment.WhiteListedUrls.Add("ExApp:");
            var view = View(web, Resource.Id.web_webview);
            string url = link.Replace("{base}", host.Server.BaseUrl);
            int intents = Device.StartedIntents.Count;

            // Links that stay in view load in it and start no intent. Links sent out, such as .apk
            // files in either case and with a trailing slash, mailto or geo, start a VIEW intent
            // with the exact URL and leave the view on the portal.
            Assert.Equal(staysInView, view.NavigateFromPage(url));
            if (staysInView)
            {
                Assert.Equal(url, web.FinishedUrl);
                Assert.Equal(intents, Device.StartedIntents.Count);
            }
            else
            {
                Assert.Equal(host.Settings.PortalUrl, view.Url);
                Assert.Equal(Intent.ActionView, LastIntent().Action);
                Assert.Equal(url, LastIntent().Data.ToString());
            }
        }

        [Fact]
        public void PortalProgressIsThrottled()
        {
            var web = LaunchWeb();
            var view = View(web, Resource.Id.web_webview);
            var chrome = view.WebChromeClient;
            Assert.Equal(100, web.Progress);
            chrome.OnProgressChanged(view, 30);   // leaving 100: a new load, reported at once
            Assert.Equal(30, web.Progress);
            chrome.OnProgressChanged(view, 60);   // within a second: dropped
            Assert.Equal(30, web.Progress);
            chrome.OnProgressChanged(view, 100);  // 100 always passes
            Assert.Equal(100, web.Progress);
            // 20 right after 100 is again a move away from 100, so it is reported even though it
            // comes within the same second.
            chrome.OnProgressChanged(view, 20);
            Assert.Equal(20, web.Progress);
            Thread.Sleep(1100);
            chrome.OnProgressChanged(view, 70);   // a second later: reported
            Assert.Equal(70, web.Progress);
        }

        [Fact]
        public void PortalLoadErrorShowsErrorPageAndCertificateErrorCancels()
        {
            // Binding port 0 gets a free port; stopping the listener leaves nothing there, so
            // loading that URL fails.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string dead = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            var web = LaunchWeb();
            // A failed load shows a toast, then loads the Error.html asset and keeps the view
            // visible.
            web.Fragment.LoadUrl(dead);
            Assert.Contains("Cannot load page: " + dead, Device.Toasts);
            Assert.Equal("file:///android_asset/Error.html", web.FinishedUrl);
            Assert.Contains("could not be loaded", Encoding.UTF8.GetString(View(web, Resource.Id.web_webview).CurrentContent));
            Assert.Equal(ViewStates.Visible, View(web, Resource.Id.web_webview).Visibility);
            // RaiseSslError returns true when the client cancelled the load on the certificate
            // error.
            Assert.True(View(web, Resource.Id.web_webview).RaiseSslError(host.Server.BaseUrl), "certificate error not cancelled");
        }

        // Local-content shell (MainActivity + ErpAppWebFragment + LocalPageViewClient)

        [Fact]
        public void MainDownloadsContentPackageAndThemeAndSavesVersionAtEachStart()
        {
            // The content folder is removed so the first launch downloads everything. The second
            // launch follows a change to app.js, which shows the package is fetched again at each
            // start.
            if (Directory.Exists(Docs("content"))) Directory.Delete(Docs("content"), true);
            host.Server.AddContentFile("app.js", Encoding.UTF8.GetBytes("var old;"));
            host.Server.AddContentFile("css/site.css", Encoding.UTF8.GetBytes("body{}"));
            LaunchMain().Finish();
            host.Server.AddContentFile("app.js", Encoding.UTF8.GetBytes("var a;"));
            var main = LaunchMain();

            Assert.Equal(host.Server.Theme, File.ReadAllText(Docs("content", "static", "index.html")));
            Assert.Equal("var a;", File.ReadAllText(Docs("content", "static", "app.js")));
            Assert.Equal("body{}", File.ReadAllText(Docs("content", "static", "css", "site.css")));
            // The saved version is written only after the content and theme downloads; the zip
            // from DecodeString(7278) must be gone afterwards.
            Assert.Equal("1", File.ReadAllText(Docs("content", "static", "version.txt")));
            Assert.False(File.Exists(Docs(DecodeString(7278), "content.zip")));
            Assert.Equal(ViewStates.Visible, View(main, Resource.Id.main_webview).Visibility);
        }

        [Fact]
        public void MainWithoutThemeToastsTheErrorAndSavesNoVersion()
        {
            if (Directory.Exists(Docs("content"))) Directory.Delete(Docs("content"), true);
            string theme = host.Server.Theme;
            // The theme is restored in finally because the host's server is shared by the class's
            // other tests.
            host.Server.Theme = null;
            try { LaunchMain(); }
            finally { host.Server.Theme = theme; }
            // The static folder exists but has no version file, so a failed theme download saves
            // no version; the error text reaches a toast.
            Assert.True(Directory.Exists(Docs("content", "static")));
            Assert.False(File.Exists(Docs("content", "static", "version.txt")));
            lock (Device.Toasts) Assert.Contains(Device.Toasts, t => t.Contains("(404) Not Found"));
        }

        [Fact]
        public void MainServesExAppContentAndSendsOtherLinksOut()
        {
            var main = LaunchMain();
            var view = View(main, Resource.Id.main_webview);

            // exApp: URLs are answered from local content: index.html maps to the saved theme, and
            // an unmapped file still counts as handled but comes back empty.
            Assert.True(view.NavigateFromPage("exApp:http://localhost/index.html"));
            Assert.Equal(host.Server.Theme, Encoding.UTF8.GetString(view.CurrentContent));
            Assert.True(view.NavigateFromPage("exApp:http://localhost/unmapped.js"));
            Assert.Empty(view.CurrentContent);

            string outside = host.Server.BaseUrl + "elsewhere";
            // Any other URL is not loaded in the view; it starts an intent with the
            // DecodeString(128) action and the URL as data.
            Assert.False(view.NavigateFromPage(outside));
            Assert.Equal(DecodeString(128), LastIntent().Action);
            Assert.Equal(outside, LastIntent().Data.ToString());
        }

        // ErpFragmentPG actions through the plugin manager

        [Theory]
        [InlineData("callNativeClientInstitutionData", "[\"" + TestHost.InstTitle + "\",\"T01\"]")]
        [InlineData("callNativeTrackPageScreen", "\"home\"")]
        [InlineData("UXWXMHWEWZP4", "[\"\",\"S7690\",1]")]
        public void InstitutionAndVersionDataAnswerTheirCallbacks(string action, string expected)
        {
            // Institution data answers with [InstTitle, InstCode], page tracking with the
            // settings' TrackingPageId, and the third action with the array shown.
            Assert.Equal(expected, Call(LaunchMain(), action, "[]"));
        }

        [Fact]
        public void ServiceStartUpStoresUserRunsSyncAndEnvDataAndAppPathAnswer()
        {
            host.Server.AddUser("0912555", "key-5");
            host.Server.PostMessage("0912555", "Exam on Monday", "Office");
            var main = LaunchMain();

            // Service start-up stores the given mobile and key and starts a sync. After idle, the
            // message posted for that user is in the database, and the environment data returns
            // the stored pair plus ApiUrl.
            Assert.Equal("[]", Call(main, "callNativeServiceStartUp", "[\"0912555\",\"key-5\"]"));
            Assert.True(Device.WaitForIdle(30000));
            Assert.Single(app.MainAppState.InstDal.QueryRecords<Post>("SELECT * FROM Post WHERE Txt = ?", "Exam on Monday"));
            Assert.Equal("[\"0912555\",\"key-5\",\"" + host.Server.ApiUrl + "\"]", Call(main, "callNativeClientEnvData", "[]"));

            // This action answers with an empty array and stores its argument as the clientAppPath
            // preference.
            Assert.Equal("[]", Call(main, "JCP8IMFOUk9VUl9QQVRIPSJA", "[\"/apps/portal\"]"));
            Assert.Equal("/apps/portal", PlatformUtils.GetStringPreference(FConstants.prefNameSpace, FConstants.clientAppPath, ""));
        }

        [Fact]
        public void DataKeyAndLocalDataActionsAnswerTheirCallbacks()
        {
            var main = LaunchMain();
            Assert.Equal("[]", Call(main, "UVXBCGUNQWV0SQ1MSU5FVMSN", "[\"public-key\"]"));
            Assert.Equal("[\"\"]", Call(main, "callNativeClientDataKey", "[]"));   // salt bytes (1202) stop the key
            // Storing fails with an Error status, and reading the same item then returns an empty
            // string, since nothing was written.
            Assert.Equal(PluginResult.Status.Error, Exec(main, "ADfusamlvl2z049w", "[\"box\",\"d1\",\"hello\"]").WaitForResult(15000).ResultStatus);   // not stored
            Assert.Equal("\"\"", Call(main, "callNativeGetLocalData", "[\"box\",\"d1\"]"));

            // A file already in the DecodeString(1262) folder is returned as a JSON string holding
            // its text.
            Directory.CreateDirectory(Docs(DecodeString(1262)));
            File.WriteAllText(Docs(DecodeString(1262), "legacy"), "{\"a\":1}");
            Assert.Equal("{\"a\":1}", JsonSerializer.Deserialize<string>(Call(main, "callNativeGetLocalData", "[\"box\",\"legacy\"]")));
        }

        [Fact]
        public void LocalAssetFileKeepsItsBytes()
        {
            var main = LaunchMain();
            // The data mixes multibyte UTF-8 with all 256 byte values, so any text conversion on
            // the way would change it.
            var data = Encoding.UTF8.GetBytes("<p>ü ✓</p>").Concat(Enumerable.Range(0, 256).Select(i => (byte)i)).ToArray();
            string assets = Device.AssetsDirectory;
            // Assets are read from the data directory for this test only; finally puts the
            // original path back for later tests.
            Device.AssetsDirectory = Docs();
            try
            {
                File.WriteAllBytes(Docs("logo.bin"), data);
                Assert.Equal(data, new ErpAppWebFragment { RootActivity = main }.GetLocalAssetFile("logo.bin"));
            }
            finally { Device.AssetsDirectory = assets; }
        }

        [Fact]
        public void ExternalUrlShareAndAppStoreStartTheirIntents()
        {
            var main = LaunchMain();
            // The URL argument is Base64; the intent's data must be the decoded URL.
            Assert.Equal("[]", Call(main, "callNativeOpenB64ExternalUrl", "[\"" + B64("https://example.org/news") + "\"]"));
            Assert.Equal(DecodeString(128), LastIntent().Action);
            Assert.Equal("https://example.org/news", LastIntent().Data.ToString());

            Assert.Equal("[]", Call(main, "callNativeExternalB64SocialShare", "[\"" + B64("read this") + "\"]"));
            var share = LastIntent();
            Assert.Equal(DecodeString(1284), share.Action);
            Assert.Equal(DecodeString(856), share.Type);
            // The share intent carries the decoded text in the extra named by DecodeString(1340).
            Assert.Equal("read this", share.GetStringExtra(DecodeString(1340)));

            Assert.Equal("[]", Call(main, "callNativeClientOpenApp", "[]"));
            Assert.Equal(Intent.ActionView, LastIntent().Action);
            // Opening the app's store page uses a VIEW intent whose URL ends with this package's
            // id.
            Assert.EndsWith("id=" + main.PackageName, LastIntent().Data.ToString());
        }

        [Fact]
        public void LocalResourceIsDownloadedCachedAndOpened()
        {
            // A fresh Guid in the name keeps a file cached by an earlier run from satisfying the
            // test.
            string name = host.Server.AddResource(Encoding.UTF8.GetBytes("PDF-DATA"), "guide" + Guid.NewGuid().ToString("N") + ".pdf");
            var main = LaunchMain();

            // The type argument has spaces and upper case, yet it is accepted; a dialog shows
            // while the file downloads.
            Assert.Equal("[]", Call(main, "callNativeOpenLocalResources", "[\"c1\",\"" + name + "\",\" PDF \"]"));
            Assert.Contains(DecodeString(7468), Device.Dialogs);
            Assert.True(SpinWait.SpinUntil(() => LastIntent()?.Data?.ToString().StartsWith("file://") == true, 20000), "no VIEW intent");
            Assert.Equal(Intent.ActionView, LastIntent().Action);
            Assert.Equal("PDF-DATA", File.ReadAllText(Docs(DecodeString(1262), "c1", name)));
            Assert.Equal("PDF-DATA", File.ReadAllText(LastIntent().Data.ToString().Substring(7)));
        }

        [Theory]
        [InlineData("[\"c1\",\"missing.pdf\",\"pdf\"]", "S7432")]
        [InlineData("[\"../..\",\"x.pdf\",\"pdf\"]", null)]
        [InlineData("[\"c1\",\"x.pdf\",\" \"]", null)]
        public void LocalResourceErrors(string args, string toast)
        {
            var main = LaunchMain();
            Assert.Equal("[]", Call(main, "callNativeOpenLocalResources", args));
            if (toast != null)
                Assert.True(SpinWait.SpinUntil(() => { lock (Device.Toasts) return Device.Toasts.Contains(toast); }, 20000), "no error toast");
            else
                Assert.Empty(Device.Dialogs);
            Assert.DoesNotContain(Device.StartedIntents, i => i.Action == Intent.ActionView);
        }

        [Fact]
        public void ClipboardActionsAnswerTheirCallbacks()
        {
            var main = LaunchMain();
            Assert.Equal("\"\"", Call(main, "SFJBUkVZRw==", "[\"copied\"]"));   // service name 1418 stops both
            Assert.Equal("\"\"", Call(main, "R0VUS0hBUkVZ", "[]"));
        }

        [Fact]
        public void ClearCacheEmptiesLocalStorage()
        {
            Directory.CreateDirectory(Docs(DecodeString(1262), "c9"));
            File.WriteAllText(Docs(DecodeString(1262), "c9", "f.txt"), "x");
            var main = LaunchMain();

            // The local storage folder stays but is emptied, and a toast confirms it.
            Assert.Equal("[]", Call(main, "callNativeClearAppCache", "[]"));
            Assert.True(Directory.Exists(Docs(DecodeString(1262))));
            Assert.Empty(Directory.GetFileSystemEntries(Docs(DecodeString(1262))));
            Assert.Contains(DecodeString(7612), Device.Toasts);
        }

        [Theory]
        [InlineData("callNativeInitChatMsg", typeof(TextMessageActivity))]
        [InlineData("callNativeB64SocialShare", typeof(GalleryPhotoMessageActivity))]
        [InlineData("QkFTRTY0U1RSSU5HU1RST1JFS0VZWQ==", typeof(FileMessageActivity))]
        public void ComposeActionsStartTheirScreens(string action, Type screen)
        {
            var main = LaunchMain();
            // An empty argument starts no screen. A Base64 argument starts the screen with the
            // same encoded text, not decoded, in the DecodeString(1394) extra.
            Assert.Equal("[]", Call(main, action, "[\"\"]"));
            Assert.DoesNotContain(Device.Activities, a => a.GetType() == screen);

            string text = B64("Hello class");
            Assert.Equal("[]", Call(main, action, "[\"" + text + "\"]"));
            var started = Device.Activities.Single(a => a.GetType() == screen);
            Assert.Equal(text, started.Intent.GetStringExtra(DecodeString(1394)));
        }

        [Fact]
        public void CallAlertReachesInitExitWithoutCallback()
        {
            var main = LaunchMain();
            // callAlert finishes MainActivity and never answers the callback.
            var cb = Exec(main, "callAlert", "[]");
            Assert.True(SpinWait.SpinUntil(() => main.IsFinishing, 20000), "InitExit not reached");
            Assert.Empty(cb.Results);
        }

        // Doc viewer

        [Fact]
        public void DocViewerLoadsUrlFromBridgeWithCookiesAndScript()
        {
            string name = host.Server.AddResource(Encoding.UTF8.GetBytes("<p>doc</p>"));
            string url = host.Server.StorageUrl + "docs/" + name;
            // Cookies are switched off first, so the final check shows the viewer turns them on.
            CookieManager.Instance.SetAcceptCookie(false);
            var main = LaunchMain();

            // The URL is passed as Base64, and the viewer loads the decoded URL with JavaScript
            // and DOM storage enabled.
            Assert.Equal("[]", Call(main, "callNativeInsecureHTTPWebView", "[\"" + B64(url) + "\"]"));
            var viewer = (DocViewerActivity)Device.Activities.Single(a => a is DocViewerActivity);
            Assert.Equal(url, viewer.WebView.Url);
            Assert.Equal("<p>doc</p>", Encoding.UTF8.GetString(viewer.WebView.CurrentContent));
            Assert.True(viewer.WebView.Settings.JavaScriptEnabled);
            Assert.True(viewer.WebView.Settings.DomStorageEnabled);
            Assert.True(CookieManager.Instance.AcceptCookie());
        }

        [Fact]
        public void DocViewerWithoutUrlStaysBlank()
        {
            // Launched directly without a URL, the viewer loads nothing, so both Url and content
            // stay null.
            var viewer = (DocViewerActivity)Device.Launch(typeof(DocViewerActivity));
            Assert.Null(viewer.WebView.Url);
            Assert.Null(viewer.WebView.CurrentContent);
        }
    }
}
