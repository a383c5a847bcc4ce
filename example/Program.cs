// The host: does Android's part and no more. It loads the app's resources, starts MainApplication, launches
// MainActivity (or WebActivity with --portal) under the stand-in, then sends each "action 'json-args'" pair to
// the page's plugin as cordova.exec would and prints the results; toasts, dialogs and intents print themselves.
// Pairs that start with -- are the user's or another component's events (see Event). It waits for the app to go
// idle after each pair.
// Usage: Example [--portal] [action 'json-args' | --type TEXT | --tap VIEW_ID | --answer yes|no | --pick PATH
//                 | --service 'CLASS extra=value;...']...
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using App;
using AppLib;
using Org.Apache.Cordova.Engine;
using Plugin.FilePicker;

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
            if (args[i].StartsWith("--"))
            {
                Event(app, args[i], args[i + 1]);
                Device.WaitForIdle(60000);
                continue;
            }
            var cb = webView.CordovaWebView.PluginManager.Exec(service, args[i], "cb" + i, args[i + 1]);
            var r = cb.WaitForResult(5000);
            if (r == null)
                Console.WriteLine("[result] " + args[i] + " none");
            for (; r != null; r = r.KeepCallback ? cb.WaitForResult(5000) : null)
                Console.WriteLine("[result] " + args[i] + " " + r.ResultStatus + " " + r.Message);
            Device.WaitForIdle(60000);
        }
        foreach (var a in Device.Activities)
            Console.WriteLine("[activity] " + a.GetType().Name + (a.IsFinishing ? " finished" : " running"));
        return 0;
    }

    // --type: text into the top screen's message box; --tap: a view by its id name, on the open dialog or else the
    // top screen; --answer: the last open dialog's buttons; --pick: the file the next image or file pick returns;
    // --service: starts one of the app's services by intent with string extras.
    static void Event(MainApplication app, string name, string value)
    {
        Activity top;
        Dialog dialog;
        lock (Device.Activities) top = Device.Activities.LastOrDefault(a => !a.IsFinishing);
        lock (Device.Dialogs) dialog = Device.OpenDialogs.LastOrDefault();
        switch (name)
        {
            case "--type":
                top.FindViewById<EditText>(Resource.Id.et_message).Text = value;
                break;
            case "--tap":
                int id = Device.FindId("id", value);
                (dialog?.FindViewById<View>(id) ?? top.FindViewById<View>(id)).PerformClick();
                break;
            case "--answer":
                if (value == "yes") ((AlertDialog)dialog).PerformPositive(); else ((AlertDialog)dialog).PerformNegative();
                break;
            case "--pick":
                string path = Path.GetFullPath(value);
                Device.ActivityResultHandler = i => (Result.Ok, new Intent().SetData(Android.Net.Uri.Parse("file://" + path)));
                CrossFilePicker.Current.NextFilePath = path;
                break;
            case "--service":
                var parts = value.Split(' ', 2);
                var intent = new Intent(app, typeof(InstituteDal).Assembly.GetType("AppLib." + parts[0], true));
                string key = null;
                foreach (var part in (parts.Length > 1 ? parts[1] : "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    // A part with no '=' goes on with the value before it (event keys hold ';').
                    int eq = part.IndexOf('=');
                    if (eq > 0) intent.PutExtra(key = part.Substring(0, eq), part.Substring(eq + 1));
                    else intent.PutExtra(key, intent.GetStringExtra(key) + ";" + part);
                }
                app.StartService(intent);
                break;
            default:
                throw new ArgumentException("unknown event " + name);
        }
    }
}
