/*
 * Sets up the shared state for one test class: the process-wide HOME variable, the loaded
 * resources and a running server that already serves index.html and a theme. The settings file it
 * writes uses only that server's URLs and is in place before any StartApp call. Tests run one at a
 * time because HOME and the static Device are shared by the whole process.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Android.App;
using ApiServer;
using App;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One device per test class (use as IClassFixture): a fresh HOME, the app's resources, the server stand-in
    /// started in-process, and the app's settings file pointing at it.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public const string InstTitle = "Test Institute";

        public string Home { get; }
        /// <summary>
        /// This theme text is what the content tests later expect to find saved as
        /// static/index.html.
        /// </summary>
        public InstituteServer Server { get; } = new InstituteServer { InstCode = "T01", Theme = "<html><body>theme</body></html>" };
        public AppSettings Settings { get; }

        public TestHost()
        {
            Home = Directory.CreateTempSubdirectory("apptest-").FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
            Device.Reset();
            Device.LoadResources(Path.Combine(AppContext.BaseDirectory, "Resources"), typeof(AppLib.Resource));
            Server.AddContentFile("index.html", Encoding.UTF8.GetBytes("<html><body>home</body></html>"));
            Server.Start();
            // Every URL comes from the started server, so the server must be running before the
            // settings are built and saved.
            Settings = new AppSettings
            {
                ApiUrl = Server.ApiUrl, StorageUrl = Server.StorageUrl, MessageStorageId = "messages", VolatileStorageId = "shared",
                InstCode = Server.InstCode, InstTitle = InstTitle, AppInternalVersion = 1, PackVersion = 1,
                HomePageName = "index.html", TrackingPageId = "home", ContentUrl = Server.ContentUrl, ThemeUrl = Server.ThemeUrl,
                PortalUrl = Server.BaseUrl + "portal/"
            };
            File.WriteAllText(Path.Combine(Device.DataDirectory, AppSettings.FileName), JsonSerializer.Serialize(Settings));
        }

        public MainApplication StartApp()
        {
            return (MainApplication)Device.StartApplication(typeof(MainApplication));
        }

        /// <summary>
        /// Stops the server first, then gives running work up to 10 seconds before the reset. An
        /// IOException while deleting HOME is ignored, so a file still held open does not fail
        /// teardown.
        /// </summary>
        public void Dispose()
        {
            Server.Stop();
            Device.WaitForIdle(10000);
            Device.Reset();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
