// Stand-in for Android.Views (Mono.Android): the view tree with ids, visibility, clicks, focus and the soft-keyboard
// back key, window attachment, the display, and LayoutInflater building views from the app's layout XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { Center = 17 }

    public enum Keycode { Back = 4 }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public enum FocusSearchDirection { Down = 130 }

    public class KeyEvent
    {
        public KeyEvent(KeyEventActions action, Keycode code) { }
    }

    public class Display
    {
        public Display(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public class View
    {
        View focused;   // kept on the root of a tree: the view of that window that has focus

        public View(Context context) { }

        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        internal ViewGroup Parent { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public event EventHandler Click;

        /// <summary>The token of the window the view is attached to; null while it is not attached.</summary>
        public object WindowToken => IsAttached ? Root : null;

        View Root { get { View v = this; while (v.Parent != null) v = v.Parent; return v; } }

        /// <summary>What a tap does: raises Click when the view is enabled.</summary>
        public virtual void PerformClick()
        {
            if (Enabled) Click?.Invoke(this, EventArgs.Empty);
        }

        public virtual View FindViewById(int id) => Id == id ? this : null;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        /// <summary>Moves the focus of the view's window here; the view that had it is told it lost it.</summary>
        public bool RequestFocus()
        {
            if (!Enabled || Visibility != ViewStates.Visible) return false;
            View root = Root, old = root.focused;
            if (old == this) return true;
            root.focused = this;
            old?.OnFocusChanged(false, FocusSearchDirection.Down, null);
            OnFocusChanged(true, FocusSearchDirection.Down, null);
            return true;
        }

        protected virtual void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Android.Graphics.Rect previouslyFocusedRect) { }

        /// <summary>A key before the input method sees it (the host sends Back as when the keyboard is open).</summary>
        public virtual bool OnKeyPreIme(Keycode keyCode, KeyEvent e) => false;

        protected virtual void OnAttachedToWindow() { }

        internal virtual void DispatchAttachedToWindow()
        {
            if (IsAttached) return;
            IsAttached = true;
            OnAttachedToWindow();
        }

        internal bool IsAttached { get; private set; }

        public void Invalidate() { }

        public void BringToFront() => Parent?.MoveToEnd(this);
    }

    public class ViewGroup : View
    {
        public class LayoutParams
        {
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; }
            public int Height { get; }
        }

        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }



        public void AddView(View child)
        {
            child.Parent = this;
            children.Add(child);
            if (IsAttached) child.DispatchAttachedToWindow();
        }

        internal void MoveToEnd(View child)
        {
            if (children.Remove(child)) children.Add(child);
        }

        public override View FindViewById(int id) =>
            base.FindViewById(id) ?? children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);

        internal override void DispatchAttachedToWindow()
        {
            if (IsAttached) return;
            base.DispatchAttachedToWindow();
            foreach (View child in children.ToArray()) child.DispatchAttachedToWindow();
        }
    }

    /// <summary>Builds view trees from the app's layout XML (Resources.GetLayoutXml).</summary>
    public class LayoutInflater
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static readonly string[] ShortNamespaces = { "Android.Widget.", "Android.Views.", "Android.Webkit." };
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        readonly Context context;

        LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        /// <summary>Builds the layout's views; added to root and root returned when attachToRoot, else the new view.</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            View view = Build(context.Resources.GetLayoutXml(resource));
            if (root == null || !attachToRoot) return view;
            root.AddView(view);
            return root;
        }

        View Build(XElement e)
        {
            var view = (View)Activator.CreateInstance(FindType(e.Name.LocalName), context);
            string id = (string)e.Attribute(A + "id");
            if (id != null) view.Id = Android.App.Device.FindId("id", id.Substring(id.IndexOf('/') + 1));
            string text = (string)e.Attribute(A + "text");
            if (text != null && view is TextView tv)
                tv.Text = text.StartsWith("@string/")
                    ? context.Resources.GetString(Android.App.Device.FindId("string", text.Substring(8))) : text;
            switch ((string)e.Attribute(A + "visibility"))
            {
                case "invisible": view.Visibility = ViewStates.Invisible; break;
                case "gone": view.Visibility = ViewStates.Gone; break;
            }
            foreach (XElement child in e.Elements())
                ((ViewGroup)view).AddView(Build(child));
            return view;
        }

        /// <summary>Short names are Android's widgets; qualified names match a loaded type's full name, ignoring case.</summary>
        static Type FindType(string name)
        {
            lock (types)
            {
                if (types.TryGetValue(name, out Type t)) return t;
                if (name.Contains('.'))
                    t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
                        .FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase));
                else
                    t = ShortNamespaces.Select(ns => typeof(View).Assembly.GetType(ns + name)).FirstOrDefault(x => x != null);
                if (t == null || !typeof(View).IsAssignableFrom(t)) throw new InvalidOperationException("Cannot inflate view class " + name);
                return types[name] = t;
            }
        }

        static IEnumerable<Type> LoadableTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }
}
