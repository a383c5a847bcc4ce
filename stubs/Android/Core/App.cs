// Stand-in for Android.App of Mono.Android: Application, Activity (lifecycle run by the device, as
// Android's activity manager would), Service and IntentService (one worker thread), Dialog and
// AlertDialog (shown dialogs are recorded; the host taps their buttons), manifest attributes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public int Priority { get; set; }
    }

    public class Application : ContextWrapper
    {
        public static Context Context => Device.Application;

        public virtual void OnCreate() { }
    }

    public class Activity : ContextWrapper
    {
        // 0 not created / destroyed, 1 created or stopped, 2 started or paused, 3 resumed.
        int level, busy;
        bool created, finishHandled, settling;
        readonly Queue<Action> pending = new Queue<Action>();
        View contentView;

        public Intent Intent { get; set; }
        public Application Application => Device.Application;
        public bool IsFinishing { get; private set; }
        public IWindowManager WindowManager { get; } = new WindowManagerImpl();
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);
        internal int Level => level;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual void OnBackPressed() { Finish(); }

        /// <summary>
        /// Runs the action at once on the calling thread under Device.UiLock, whereas Android posts
        /// it to the UI thread when the caller is on another thread.
        /// </summary>
        public void RunOnUiThread(Action action) { lock (Device.UiLock) action(); }

        /// <summary>
        /// Does nothing here; on Android it decides whether a touch outside a dialog-styled
        /// activity's window finishes it.
        /// </summary>
        public void SetFinishOnTouchOutside(bool finish) { }

        public virtual void SetContentView(int layoutResID) { SetContentView(LayoutInflater.From(this).Inflate(layoutResID, null)); }

        public virtual void SetContentView(View view)
        {
            lock (Device.UiLock)
            {
                contentView = view;
                view?.DispatchAttachedToWindow();
            }
        }

        public View FindViewById(int id) { return contentView?.FindViewById(id); }

        public T FindViewById<T>(int id) where T : View { return contentView?.FindViewById<T>(id); }

        public virtual void Finish()
        {
            lock (Device.UiLock)
            {
                IsFinishing = true;
                Check();
            }
        }

        // Answered by Device.ActivityResultHandler, as the picked activity would: this activity is
        // covered (paused, stopped), gets the result, and comes back (started, resumed).
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            Device.Record(intent);
            Enqueue(() =>
            {
                MoveTo(1);
                var answer = Device.ActivityResultHandler?.Invoke(intent) ?? (Result.Canceled, null);
                // The result arrives while the activity is still at level 1, before OnStart;
                // Android delivers it after onStart, just before onResume.
                Run(() => OnActivityResult(requestCode, answer.Item1, answer.Item2));
                MoveTo(3);
            });
        }

        // Answered from Device.GrantPermissions, as the permission dialog would (paused, resumed).
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Enqueue(() =>
            {
                MoveTo(2);
                var results = Device.AnswerPermissions(permissions);
                Run(() => OnRequestPermissionsResult(requestCode, permissions, results));
                MoveTo(3);
            });
        }

        void Enqueue(Action a)
        {
            lock (Device.UiLock)
            {
                pending.Enqueue(a);
                Settle();
            }
        }

        // Runs queued requests once the activity is resumed and no lifecycle call is under way.
        internal void Settle()
        {
            if (settling) return;
            settling = true;
            try
            {
                while (level == 3 && busy == 0 && !IsFinishing && pending.Count > 0)
                    pending.Dequeue()();
            }
            finally { settling = false; }
            Check();
        }

        void Run(Action a)
        {
            busy++;
            try { a(); }
            finally { busy--; }
        }

        // Steps the lifecycle to the target level; stops going up once the activity is finishing.
        internal void MoveTo(int target)
        {
            Run(() =>
            {
                while (level != target && !(IsFinishing && target > level))
                {
                    if (target > level)
                    {
                        level++;
                        if (level == 1 && created) { level = 0; return; }
                        if (level == 1) { created = true; OnCreate(null); }
                        else if (level == 2) OnStart();
                        else OnResume();
                    }
                    else
                    {
                        if (level == 3) OnPause();
                        else if (level == 2) OnStop();
                        else OnDestroy();
                        level--;
                    }
                }
            });
            Check();
        }

        void Check()
        {
            if (IsFinishing && busy == 0 && !finishHandled && created)
            {
                finishHandled = true;
                Device.Finished(this);
            }
        }

        sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
        {
            public Display DefaultDisplay => new Display(Device.ScreenWidth, Device.ScreenHeight);
        }
    }

    public abstract class Service : ContextWrapper
    {
        internal int LastStartId;

        public Application Application => Device.Application;

        public virtual void OnCreate() { }

        [return: GeneratedEnum]
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy() { }

        public void StopSelf() { Device.StopService(this, -1); }

        public void StopSelf(int startId) { Device.StopService(this, startId); }
    }

    public abstract class IntentService : Service
    {
        readonly string name;
        BlockingCollection<(Intent, int)> queue;

        protected IntentService(string name) { this.name = name; }

        public override void OnCreate()
        {
            base.OnCreate();
            queue = new BlockingCollection<(Intent, int)>();
            new Thread(Work) { IsBackground = true, Name = "IntentService[" + name + "]" }.Start();
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            Device.AddWork(1);
            if (!queue.TryAdd((intent, startId))) Device.AddWork(-1);
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy() { queue.CompleteAdding(); }

        public override IBinder OnBind(Intent intent) { return null; }

        protected abstract void OnHandleIntent(Intent intent);

        void Work()
        {
            foreach (var (intent, startId) in queue.GetConsumingEnumerable())
            {
                try { OnHandleIntent(intent); }
                catch (Exception e) { Device.Crash(GetType().Name, e); }
                try { StopSelf(startId); }
                finally { Device.AddWork(-1); }
            }
        }
    }

    public class Dialog : Java.Lang.Object
    {
        internal string TitleText, MessageText;
        internal View ContentView;

        public Dialog(Context context) { Context = context; }

        public Context Context { get; }
        public bool IsShowing { get; private set; }

        public T FindViewById<T>(int id) where T : View { return ContentView?.FindViewById<T>(id); }

        public virtual void Show()
        {
            lock (Device.UiLock)
            {
                if (IsShowing) return;
                IsShowing = true;
                Device.Shown(this, string.Join(" | ", new[] { TitleText, MessageText }.Where(t => !string.IsNullOrEmpty(t))));
                ContentView?.DispatchAttachedToWindow();
            }
        }

        public virtual void Dismiss()
        {
            lock (Device.UiLock)
            {
                if (!IsShowing) return;
                IsShowing = false;
                Device.Dismissed(this);
            }
        }
    }

    public class AlertDialog : Dialog
    {
        string positiveText, negativeText;
        EventHandler<DialogClickEventArgs> positive, negative;

        protected AlertDialog(Context context) : base(context) { }

        // What a user's tap on a button does: the handler runs, then the dialog goes.
        public void PerformPositive() { Tap(-1, positiveText, positive); }
        public void PerformNegative() { Tap(-2, negativeText, negative); }

        void Tap(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            lock (Device.UiLock)
            {
                if (!IsShowing || text == null)
                    throw new InvalidOperationException("No such button on a showing dialog");
                handler?.Invoke(this, new DialogClickEventArgs(which));
                Dismiss();
            }
        }

        public class Builder
        {
            readonly AlertDialog d;

            public Builder(Context context) : this(context, 0) { }
            /// <summary>
            /// themeResId is ignored; Android builds the dialog with that theme.
            /// </summary>
            public Builder(Context context, int themeResId) { d = new AlertDialog(context); }

            public Builder SetTitle(string title) { d.TitleText = title; return this; }
            public Builder SetMessage(string message) { d.MessageText = message; return this; }
            public Builder SetView(View view) { d.ContentView = view; return this; }
            /// <summary>
            /// cancelable is ignored; on Android it decides whether back presses and outside
            /// touches cancel the dialog.
            /// </summary>
            public Builder SetCancelable(bool cancelable) { return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                d.positiveText = text;
                d.positive = handler;
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                d.negativeText = text;
                d.negative = handler;
                return this;
            }

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetPositiveButton(d.Context.GetString(textId), handler);
            }

            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetNegativeButton(d.Context.GetString(textId), handler);
            }

            public AlertDialog Create() { return d; }
        }
    }
}
