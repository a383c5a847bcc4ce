// The host: does Android's part and no more. It loads the app's resources, starts MainApplication, launches
// MainActivity (or WebActivity with --portal) under the stand-in, then sends each "action 'json-args'" pair to
// the page's plugin as cordova.exec would and prints the results; toasts, dialogs and intents print themselves.
// Usage: Example [--portal] [action 'json-args']...
using System;
using System.IO;
using System.Threading;
using Android.App;
using App;
using AppLib;
using Org.Apache.Cordova.Engine;

static class Program
{
    static int Main(string[] args)
    {
        bool portal = args.Length > 0 && args[0] == "--portal";
        int first = portal ? 1 : 0;
        Device.LoadResources(Path.Combine(AppContext.BaseDirectory, "Resources"), typeof(Resource));
        var app = (MainApplication)Device.StartApplication(typeof(MainApplication));
        Console.WriteLine("[app] database " + InstituteDal.GetDbFilePath() + " exists " + File.Exists(InstituteDal.GetDbFilePath())
            + ", schema version " + app.MainAppState.InstDal.GetItem<DbInfo>("DbInfo").Version);

        SystemWebView webView;
        string service;
        if (portal)
        {
            var web = (WebActivity)Device.Launch(typeof(WebActivity));
            webView = web.FindViewById<SystemWebView>(Resource.Id.web_webview);
            service = "File";
            Console.WriteLine("[portal] started " + web.StartedUrl + ", finished " + web.FinishedUrl + ", progress " + web.Progress);
        }
        else
        {
            var main = (MainActivity)Device.Launch(typeof(MainActivity));
            webView = main.FindViewById<SystemWebView>(Resource.Id.main_webview);
            service = Resources.StringDecoder.DecodeString(42);
            SpinWait.SpinUntil(() => main.HomePageLoaded, 30000);
            Console.WriteLine("[main] home page loaded " + main.HomePageLoaded + ", web view " + webView.Visibility);
        }

        for (int i = first; i + 1 < args.Length; i += 2)
        {
            var cb = webView.CordovaWebView.PluginManager.Exec(service, args[i], "cb" + i, args[i + 1]);
            var r = cb.WaitForResult(5000);
            if (r == null)
                Console.WriteLine("[result] " + args[i] + " none");
            for (; r != null; r = r.KeepCallback ? cb.WaitForResult(5000) : null)
                Console.WriteLine("[result] " + args[i] + " " + r.ResultStatus + " " + r.Message);
        }
        Device.WaitForIdle(60000);
        foreach (var a in Device.Activities)
            Console.WriteLine("[activity] " + a.GetType().Name + (a.IsFinishing ? " finished" : " running"));
        return 0;
    }
}
