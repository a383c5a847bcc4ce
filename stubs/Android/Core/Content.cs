// Stand-in for Android.Content of Mono.Android: Context and its wrapper, intents, component names,
// broadcast receivers and filters, shared preferences (a small JSON file per name under the device's
// data folder/shared_prefs), dialog callbacks. Every Context talks to the one device, Android.App.Device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Content.PM;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string ClipboardService = "clipboard";
        public const string PowerService = "power";

        public virtual Android.Content.Res.Resources Resources => Device.Resources;
        public Android.Content.Res.AssetManager Assets => Device.Assets;
        public PackageManager PackageManager => Device.PackageManager;
        public string PackageName => Device.PackageName;

        public string GetString(int resId) { return Resources.GetString(resId); }

        public virtual Java.Lang.Object GetSystemService(string name) { return Device.GetSystemService(name); }

        public virtual void StartActivity(Intent intent) { Device.StartActivity(this, intent); }

        public virtual ComponentName StartService(Intent service) { return Device.StartService(service); }

        public virtual void SendBroadcast(Intent intent) { Device.Broadcast(intent); }

        /// <summary>
        /// receiverPermission is ignored, while Android delivers only to receivers that hold that
        /// permission.
        /// </summary>
        public virtual void SendOrderedBroadcast(Intent intent, string receiverPermission) { Device.Broadcast(intent); }

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Device.Receivers.Register(this, receiver, filter);
            // Always null, while Android returns the current sticky broadcast matching the filter
            // when there is one.
            return null;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            if (!Device.Receivers.Unregister(receiver))
                throw new ArgumentException("Receiver not registered: " + receiver);
        }

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) { return Device.GetPreferences(name); }

        public Permission CheckSelfPermission(string permission) { return Device.CheckPermission(permission); }
    }

    public class ContextWrapper : Context { }

    public sealed class ComponentName : Java.Lang.Object
    {
        internal Type Type { get; }

        public ComponentName(Context pkg, Java.Lang.Class cls)
        {
            Type = cls.Type;
            // A null context falls back to the device's package name, where Android's constructor
            // throws NullPointerException.
            PackageName = pkg?.PackageName ?? Device.PackageName;
        }

        internal ComponentName(Type type) : this(null, Java.Lang.Class.FromType(type)) { }

        public string PackageName { get; }
        public string ClassName => Type.FullName;

        public override string ToString() { return PackageName + "/" + ClassName; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        readonly List<string> order = new List<string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, Java.Lang.Class.FromType(type)); }

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ComponentName Component { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
        public Intent SetType(string type) { Type = type; Data = null; return this; }

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent(ActionChooser).Put(ExtraIntent, target).Put(ExtraTitle, title);
        }

        Intent Put(string name, object value)
        {
            lock (extras)
            {
                if (!extras.ContainsKey(name)) order.Add(name);
                extras[name] = value;
            }
            return this;
        }

        object Extra(string name)
        {
            lock (extras) return extras.TryGetValue(name, out var v) ? v : null;
        }

        public Intent PutExtra(string name, string value) { return Put(name, value); }
        public Intent PutExtra(string name, int value) { return Put(name, value); }
        public Intent PutExtra(string name, long value) { return Put(name, value); }
        public Intent PutExtra(string name, bool value) { return Put(name, value); }

        public string GetStringExtra(string name) { return Extra(name) as string; }
        public int GetIntExtra(string name, int defaultValue) { return Extra(name) is int v ? v : defaultValue; }

        // "action data extras", as the device prints a started intent.
        public override string ToString()
        {
            var parts = new List<string> { Action ?? Component?.ClassName ?? "-" };
            if (Data != null) parts.Add(Data.ToString());
            if (Type != null) parts.Add(Type);
            lock (extras)
                if (order.Count > 0)
                    parts.Add("{" + string.Join(", ", order.Select(k => k + "=" + (extras[k] is Intent i ? "[" + i + "]" : extras[k]))) + "}");
            return string.Join(" ", parts);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();

        public IntentFilter() { }
        public IntentFilter(string action) { actions.Add(action); }

        public int Priority { get; set; }

        public void AddAction(string action) { actions.Add(action); }

        internal bool Matches(string action) { return action != null && actions.Contains(action); }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
        void Apply();
    }

    // One file per name: DataDirectory/shared_prefs/<name>.json, read once and rewritten on each commit.
    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        readonly string path;
        readonly Dictionary<string, object> map = new Dictionary<string, object>();

        internal SharedPreferences(string name)
        {
            path = Path.Combine(Device.DataDirectory, "shared_prefs", name + ".json");
            if (!File.Exists(path)) return;
            using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    var v = p.Value;
                    map[p.Name] = v.ValueKind == JsonValueKind.String ? v.GetString()
                        : v.ValueKind == JsonValueKind.Number ? v.GetInt64()
                        : (object)(v.ValueKind == JsonValueKind.True);
                }
        }

        object Get(string key) { lock (map) return map.TryGetValue(key, out var v) ? v : null; }

        public bool Contains(string key) { lock (map) return map.ContainsKey(key); }
        public string GetString(string key, string defValue) { return Get(key) as string ?? defValue; }
        /// <summary>
        /// Ints and longs are both stored as long, so GetInt and GetLong read either, and a value
        /// of another type gives the default in every getter; Android throws ClassCastException
        /// when the stored type differs from the one asked for.
        /// </summary>
        public int GetInt(string key, int defValue) { var v = Get(key); return v is long || v is int ? Convert.ToInt32(v) : defValue; }
        public long GetLong(string key, long defValue) { var v = Get(key); return v is long || v is int ? Convert.ToInt64(v) : defValue; }
        public bool GetBoolean(string key, bool defValue) { return Get(key) is bool b ? b : defValue; }
        public ISharedPreferencesEditor Edit() { return new Editor(this); }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            bool clear;

            internal Editor(SharedPreferences prefs) { this.prefs = prefs; }

            ISharedPreferencesEditor Put(string key, object value) { lock (changes) changes[key] = value; return this; }

            public ISharedPreferencesEditor PutString(string key, string value) { return Put(key, value); }
            public ISharedPreferencesEditor PutInt(string key, int value) { return Put(key, (long)value); }
            public ISharedPreferencesEditor PutLong(string key, long value) { return Put(key, value); }
            public ISharedPreferencesEditor PutBoolean(string key, bool value) { return Put(key, value); }
            public ISharedPreferencesEditor Remove(string key) { return Put(key, null); }
            public ISharedPreferencesEditor Clear() { clear = true; return this; }
            /// <summary>
            /// Writes synchronously, while Android's apply updates memory at once and writes the
            /// file in the background.
            /// </summary>
            public void Apply() { Commit(); }

            public bool Commit()
            {
                var map = prefs.map;
                lock (map)
                {
                    if (clear) map.Clear();
                    lock (changes)
                    {
                        foreach (var c in changes)
                            if (c.Value == null) map.Remove(c.Key);
                            else map[c.Key] = c.Value;
                        changes.Clear();
                    }
                    clear = false;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(prefs.path));
                        File.WriteAllText(prefs.path + ".tmp", JsonSerializer.Serialize(map));
                        File.Move(prefs.path + ".tmp", prefs.path, true);
                        return true;
                    }
                    catch (IOException) { return false; }
                }
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }

    public enum ComponentEnabledState { Default = 0, Enabled = 1, Disabled = 2 }

    [Flags]
    public enum ComponentEnableOption { DontKillApp = 1 }

    // Component enabled states, kept for the device's lifetime (until Device.Reset).
    public class PackageManager : Java.Lang.Object
    {
        readonly Dictionary<Type, ComponentEnabledState> states = new Dictionary<Type, ComponentEnabledState>();

        public void SetComponentEnabledSetting(ComponentName componentName, ComponentEnabledState newState, ComponentEnableOption flags)
        {
            // flags are ignored; on Android, leaving out DontKillApp lets the system stop the app
            // when the setting changes.
            lock (states) states[componentName.Type] = newState;
        }

        public ComponentEnabledState GetComponentEnabledSetting(ComponentName componentName)
        {
            lock (states) return states.TryGetValue(componentName.Type, out var s) ? s : ComponentEnabledState.Default;
        }

        internal bool IsEnabled(Type type, bool manifestDefault)
        {
            var s = GetComponentEnabledSetting(new ComponentName(type));
            return s == ComponentEnabledState.Enabled || (s == ComponentEnabledState.Default && manifestDefault);
        }
    }
}
