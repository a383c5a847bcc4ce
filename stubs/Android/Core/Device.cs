// The device the stand-in of Android runs on: one process is one device. It holds the settings the
// host chooses (data folder, connectivity, permission answers, screen, activity results), what the
// screen shows (toasts, dialogs, started intents), and runs activities, services and broadcasts as
// Android's system would. Each toast, dialog and started intent is also written to Console.Out.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;

namespace Android.App
{
    public static class Device
    {
        static int work;
        static readonly List<Activity> live = new List<Activity>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static readonly Dictionary<string, SharedPreferences> prefs = new Dictionary<string, SharedPreferences>();
        static readonly HashSet<string> granted = new HashSet<string>();
        static readonly Dictionary<string, Java.Lang.Object> systemServices = new Dictionary<string, Java.Lang.Object>();
        static readonly ConcurrentDictionary<Assembly, List<(Type, bool, IntentFilterAttribute[])>> manifestReceivers =
            new ConcurrentDictionary<Assembly, List<(Type, bool, IntentFilterAttribute[])>>();

        internal static readonly Android.Content.Res.Resources Resources = new Android.Content.Res.Resources();
        internal static readonly Android.Content.Res.AssetManager Assets = new Android.Content.Res.AssetManager();
        internal static PackageManager PackageManager = new PackageManager();
        internal static ReceiverList Receivers = new ReceiverList();

        // Settings.
        // The app's data folder, as Environment.SpecialFolder.Personal/MyDocuments names it: on .NET 10
        // that is $HOME/Documents, and only once it exists, so the device creates it.
        public static string DataDirectory => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        public static int Connectivity { get; set; } = 2;
        public static bool GrantPermissions { get; set; } = true;
        public static int ScreenWidth { get; set; } = 1080;
        public static int ScreenHeight { get; set; } = 1920;
        public static string PackageName { get; set; } = "app";
        public static string ResourceDirectory { get; set; }
        public static string AssetsDirectory { get; set; }
        public static Func<Intent, (Result, Intent)> ActivityResultHandler { get; set; }

        // State and what the screen shows.
        public static readonly object UiLock = new object();
        public static Application Application { get; set; }
        public static readonly List<string> Toasts = new List<string>();
        public static readonly List<string> Dialogs = new List<string>();
        public static readonly List<Dialog> OpenDialogs = new List<Dialog>();
        public static readonly List<Intent> StartedIntents = new List<Intent>();
        public static readonly List<Activity> Activities = new List<Activity>();

        // Reads the app's resource folder; ids from resourceClass (the app's Resource class). The
        // assets are its sibling folder Assets, the package name from Properties/AndroidManifest.xml.
        public static void LoadResources(string resDir, Type resourceClass)
        {
            ResourceDirectory = resDir;
            Resources.Load(resDir, resourceClass);
            var parent = Path.GetDirectoryName(Path.GetFullPath(resDir));
            AssetsDirectory = AssetsDirectory ?? Path.Combine(parent, "Assets");
            var manifest = Path.Combine(parent, "Properties", "AndroidManifest.xml");
            if (File.Exists(manifest))
                PackageName = (string)XDocument.Load(manifest).Root.Attribute("package") ?? PackageName;
        }

        public static string FindIdName(int id) { return Resources.FindName(id); }

        public static int FindId(string kind, string name) { return Resources.FindId(kind, name); }

        public static Application StartApplication(Type applicationType)
        {
            lock (UiLock)
            {
                if (SynchronizationContext.Current == null)
                    SynchronizationContext.SetSynchronizationContext(new UiContext());
                Application = (Application)Activator.CreateInstance(applicationType);
                Application.OnCreate();
                return Application;
            }
        }

        // Creates the activity and runs OnCreate, OnStart, OnResume; the activity below is paused and stopped.
        public static Activity Launch(Type activityType, Intent intent = null)
        {
            lock (UiLock)
            {
                if (Application == null) StartApplication(typeof(Application));
                var a = (Activity)Activator.CreateInstance(activityType);
                a.Intent = intent ?? new Intent(Application, activityType);
                lock (Activities) Activities.Add(a);
                var below = live.LastOrDefault();
                live.Add(a);
                if (below != null && below.Level == 3) below.MoveTo(2);
                a.MoveTo(3);
                if (below != null && !a.IsFinishing) below.MoveTo(1);
                a.Settle();
                return a;
            }
        }

        // Delivers to registered receivers and to enabled manifest receivers whose filter matches.
        public static void SendSystemBroadcast(Intent intent) { Broadcast(intent); }

        // Waits until no IntentService has work queued or running, no wake lock is held and no async handler runs.
        public static bool WaitForIdle(int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                if (Volatile.Read(ref work) == 0)
                {
                    Thread.Sleep(20);
                    if (Volatile.Read(ref work) == 0) return true;
                }
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(10);
            }
        }

        // Forgets everything kept in memory, as a restarted device would; files and resources stay.
        public static void Reset()
        {
            lock (UiLock)
            {
                lock (Toasts) Toasts.Clear();
                lock (Dialogs) { Dialogs.Clear(); OpenDialogs.Clear(); }
                lock (StartedIntents) StartedIntents.Clear();
                lock (Activities) Activities.Clear();
                live.Clear();
                lock (services) services.Clear();
                lock (prefs) prefs.Clear();
                lock (granted) granted.Clear();
                lock (systemServices) systemServices.Clear();
                Receivers = new ReceiverList();
                PackageManager = new PackageManager();
                Android.Support.V4.Content.LocalBroadcastManager.Instance = null;
                Application = null;
                Connectivity = 2;
                GrantPermissions = true;
                ActivityResultHandler = null;
                Android.OS.Build.VERSION.SdkInt = Android.OS.BuildVersionCodes.P;
            }
        }

        internal static void AddWork(int delta) { Interlocked.Add(ref work, delta); }

        // The context of the thread that starts the app, as Android's main looper gives one: an async handler
        // (async void) started on it keeps the device busy until it ends.
        sealed class UiContext : SynchronizationContext
        {
            public override void OperationStarted() { AddWork(1); }
            public override void OperationCompleted() { AddWork(-1); }
            public override SynchronizationContext CreateCopy() { return this; }
        }

        /// <summary>
        /// A receiver that throws is logged here and the next receiver still runs; on Android an
        /// uncaught exception in OnReceive crashes the app process.
        /// </summary>
        internal static void Crash(string who, Exception e) { Console.Error.WriteLine("[crash] " + who + ": " + e); }

        internal static void Toasted(string text)
        {
            lock (Toasts) Toasts.Add(text);
            Console.Out.WriteLine("[toast] " + text);
        }

        internal static void Shown(Dialog d, string text)
        {
            lock (Dialogs) { Dialogs.Add(text); OpenDialogs.Add(d); }
            Console.Out.WriteLine("[dialog] " + text);
        }

        internal static void Dismissed(Dialog d) { lock (Dialogs) OpenDialogs.Remove(d); }

        internal static void Record(Intent intent)
        {
            lock (StartedIntents) StartedIntents.Add(intent);
            Console.Out.WriteLine("[intent] " + intent);
        }

        // An explicit intent launches its activity; an implicit one is only recorded.
        internal static void StartActivity(Context from, Intent intent)
        {
            // Android would resolve an implicit intent against the installed apps' intent filters
            // and start a match, or throw ActivityNotFoundException when none matches; here
            // nothing is started.
            Record(intent);
            var type = intent.Component?.Type;
            if (type == null) return;
            if (!typeof(Activity).IsAssignableFrom(type))
                throw new InvalidOperationException("Unable to find explicit activity class " + type.FullName);
            Launch(type, intent);
        }

        // The finishing activity is paused, the one below comes back, then it is stopped and destroyed.
        internal static void Finished(Activity a)
        {
            lock (UiLock)
            {
                a.MoveTo(Math.Min(a.Level, 2));
                bool top = live.LastOrDefault() == a;
                live.Remove(a);
                if (top && live.Count > 0)
                {
                    live[live.Count - 1].MoveTo(3);
                    live[live.Count - 1].Settle();
                }
                a.MoveTo(0);
            }
        }

        internal static ComponentName StartService(Intent intent)
        {
            var type = intent.Component?.Type ?? throw new ArgumentException("Service Intent must be explicit: " + intent);
            Service s;
            int startId;
            lock (services)
            {
                if (!services.TryGetValue(type, out s))
                {
                    s = (Service)Activator.CreateInstance(type);
                    // OnCreate and OnStartCommand run at once on the calling thread before
                    // StartService returns, unlike Android, which posts them to the app's main
                    // thread so that startService returns first.
                    s.OnCreate();
                    services[type] = s;
                }
                startId = ++s.LastStartId;
            }
            s.OnStartCommand(intent, 0, startId);
            return intent.Component;
        }

        // Stops the service unless a newer start came in than startId (-1: stop in any case).
        internal static void StopService(Service s, int startId)
        {
            lock (services)
            {
                if (!services.TryGetValue(s.GetType(), out var running) || running != s) return;
                if (startId >= 0 && startId != s.LastStartId) return;
                services.Remove(s.GetType());
            }
            // OnDestroy runs synchronously on the caller's thread, whereas Android runs it later
            // on the main thread.
            s.OnDestroy();
        }

        internal static void Broadcast(Intent intent)
        {
            var targets = Receivers.Match(intent.Action);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var (type, enabled, filters) in ManifestReceivers(asm))
                {
                    // Only the action is compared; Android's filter matching also checks the
                    // intent's categories and data against the filter.
                    var f = filters.FirstOrDefault(x => x.Actions.Contains(intent.Action));
                    if (f != null && PackageManager.IsEnabled(type, enabled))
                        targets.Add((f.Priority, null, (BroadcastReceiver)Activator.CreateInstance(type)));
                }
            // Delivery is synchronous, so every receiver has run when SendSystemBroadcast returns;
            // Android's sendBroadcast returns at once and delivers later on the main thread.
            lock (UiLock) Deliver(targets, intent);
        }

        internal static void Deliver(List<(int, Context, BroadcastReceiver)> targets, Intent intent)
        {
            foreach (var (_, context, receiver) in targets.OrderByDescending(t => t.Item1))
            {
                try { receiver.OnReceive(context ?? Application, intent); }
                catch (Exception e) { Crash(receiver.GetType().Name, e); }
            }
        }

        // Types with [BroadcastReceiver] and [IntentFilter], as the manifest would list them.
        static List<(Type, bool, IntentFilterAttribute[])> ManifestReceivers(Assembly asm)
        {
            return manifestReceivers.GetOrAdd(asm, a =>
            {
                var list = new List<(Type, bool, IntentFilterAttribute[])>();
                var self = typeof(Device).Assembly;
                if (a.IsDynamic || (a != self && !a.GetReferencedAssemblies().Any(n => n.Name == self.GetName().Name)))
                    return list;
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    var r = t.IsAbstract || !typeof(BroadcastReceiver).IsAssignableFrom(t) ? null : t.GetCustomAttribute<BroadcastReceiverAttribute>(false);
                    var filters = r == null ? null : t.GetCustomAttributes<IntentFilterAttribute>(false).ToArray();
                    if (filters != null && filters.Length > 0) list.Add((t, r.Enabled, filters));
                }
                return list;
            });
        }

        internal static ISharedPreferences GetPreferences(string name)
        {
            lock (prefs)
            {
                if (!prefs.TryGetValue(name, out var p)) prefs[name] = p = new SharedPreferences(name);
                return p;
            }
        }

        internal static Permission CheckPermission(string permission)
        {
            // Only permissions answered through AnswerPermissions count as granted, so even a
            // normal (install-time) permission reads as Denied until asked, unlike Android, which
            // grants normal permissions at install.
            lock (granted) return granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        internal static Permission[] AnswerPermissions(string[] permissions)
        {
            lock (granted)
                return permissions.Select(p =>
                {
                    if (GrantPermissions) granted.Add(p);
                    return granted.Contains(p) ? Permission.Granted : Permission.Denied;
                }).ToArray();
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            lock (systemServices)
            {
                if (systemServices.TryGetValue(name ?? "", out var s)) return s;
                switch (name)
                {
                    case Context.ConnectivityService: s = new Android.Net.ConnectivityManager(); break;
                    case Context.InputMethodService: s = new Android.Views.InputMethods.InputMethodManager(); break;
                    case Context.ClipboardService: s = new Android.Text.ClipboardManager(); break;
                    case Context.PowerService: s = new Android.OS.PowerManager(); break;
                    // Any service name outside these four gives null here, although Android
                    // returns a manager for each of its documented service names.
                    default: return null;
                }
                return systemServices[name] = s;
            }
        }

        internal sealed class ReceiverList
        {
            readonly List<(Context, BroadcastReceiver, IntentFilter)> list = new List<(Context, BroadcastReceiver, IntentFilter)>();

            internal void Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
            {
                lock (list) list.Add((context, receiver, filter));
            }

            internal bool Unregister(BroadcastReceiver receiver)
            {
                lock (list) return list.RemoveAll(x => x.Item2 == receiver) > 0;
            }

            internal List<(int, Context, BroadcastReceiver)> Match(string action)
            {
                lock (list) return list.Where(x => x.Item3.Matches(action)).Select(x => (x.Item3.Priority, x.Item1, x.Item2)).ToList();
            }
        }
    }
}
