/*
 * Starts the app, checks that the database is at version 3, launches MainActivity and waits up to
 * 30 seconds for its home page to report loaded. It then calls the native institution-data action
 * through the Cordova plugin manager, as page script would. The callback must return OK with a
 * JSON array holding the institution title and "T01".
 */
using System.Text.Json;
using System.Threading;
using Android.App;
using App;
using AppLib;
using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;
using Xunit;

namespace Tests
{
    public class StartTests : IClassFixture<TestHost>
    {
        readonly TestHost host;

        public StartTests(TestHost host) { this.host = host; }

        [Fact]
        public void MainActivityLoadsHomePageAndAnswersInstitutionData()
        {
            var app = host.StartApp();
            Assert.Equal(3, app.MainAppState.InstDal.GetItem<DbInfo>("DbInfo").Version);

            var main = (MainActivity)Device.Launch(typeof(MainActivity));
            Assert.True(SpinWait.SpinUntil(() => main.HomePageLoaded, 30000), "home-page-loaded handler did not run");

            var webView = main.FindViewById<SystemWebView>(Resource.Id.main_webview);
            // "cb1" is the callback id, and the empty JSON array means the call passes no
            // arguments.
            var cb = webView.CordovaWebView.PluginManager.Exec(Resources.StringDecoder.DecodeString(42), "callNativeClientInstitutionData", "cb1", "[]");
            var result = cb.WaitForResult(10000);
            Assert.NotNull(result);
            Assert.Equal(PluginResult.Status.Ok, result.ResultStatus);
            Assert.Equal(new[] { TestHost.InstTitle, "T01" }, JsonSerializer.Deserialize<string[]>(result.Message));
        }
    }
}
