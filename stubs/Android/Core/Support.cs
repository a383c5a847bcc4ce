// Stand-in for the Android support library parts the code calls: v4 Fragment, FragmentActivity and
// its fragment manager (a transaction runs the fragment's attach, create and view creation at once),
// v4 LocalBroadcastManager (in-process receivers only), v7 AppCompatActivity.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Support.V4.App
{
    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;

        public virtual void OnAttach(Android.App.Activity activity) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
        public virtual void OnDestroy() { }

        public void StartActivity(Intent intent)
        {
            if (Activity == null) throw new InvalidOperationException("Fragment " + GetType().Name + " not attached to Activity");
            Activity.StartActivity(intent);
        }
    }

    public class FragmentActivity : Android.App.Activity
    {
        public FragmentManager SupportFragmentManager { get; }

        public FragmentActivity() { SupportFragmentManager = new FragmentManager(this); }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var f in SupportFragmentManager.Fragments.ToArray()) f.OnDestroy();
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly FragmentActivity Host;
        internal readonly List<Fragment> Fragments = new List<Fragment>();

        internal FragmentManager(FragmentActivity host) { Host = host; }

        public FragmentTransaction BeginTransaction() { return new FragmentTransaction(this); }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly List<(int, Fragment)> adds = new List<(int, Fragment)>();

        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        public FragmentTransaction Add(int containerViewId, Fragment fragment)
        {
            adds.Add((containerViewId, fragment));
            return this;
        }

        /// <summary>
        /// Runs only OnAttach, OnCreate and OnCreateView for each added fragment, whereas Android's
        /// CommitNow also carries the fragment on through its later lifecycle steps up to the host
        /// activity's state.
        /// </summary>
        public void CommitNow()
        {
            var host = manager.Host;
            lock (Device.UiLock)
                foreach (var (containerId, f) in adds)
                {
                    var container = containerId == 0 ? null : host.FindViewById<ViewGroup>(containerId);
                    if (containerId != 0 && container == null)
                        throw new ArgumentException("No view found for id " + Device.FindIdName(containerId) + " for fragment " + f.GetType().Name);
                    manager.Fragments.Add(f);
                    f.Activity = host;
                    f.OnAttach(host);
                    f.OnCreate(null);
                    var view = f.OnCreateView(LayoutInflater.From(host), container, null);
                    if (view != null) container?.AddView(view);
                }
        }
    }
}

namespace Android.Support.V4.Content
{
    public sealed class LocalBroadcastManager : Java.Lang.Object
    {
        internal static LocalBroadcastManager Instance;
        readonly Device.ReceiverList receivers = new Device.ReceiverList();

        public static LocalBroadcastManager GetInstance(Context context)
        {
            lock (typeof(LocalBroadcastManager)) return Instance ?? (Instance = new LocalBroadcastManager());
        }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            receivers.Register(Device.Application, receiver, filter);
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) { receivers.Unregister(receiver); }

        // Runs the matching receivers at once on the caller's thread.
        public void SendBroadcastSync(Intent intent) { Device.Deliver(receivers.Match(intent.Action), intent); }

        // Runs them on the UI thread; true when any receiver matched.
        public bool SendBroadcast(Intent intent)
        {
            var targets = receivers.Match(intent.Action);
            // Unlike Android, which queues the delivery on the main thread and returns at once,
            // this runs every receiver under the UI lock before returning.
            lock (Device.UiLock) Device.Deliver(targets, intent);
            return targets.Count > 0;
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity { }
}
