// Stand-in for Apache Cordova's web view side (Org.Apache.Cordova: CordovaWebViewImpl, ConfigXmlParser,
// CordovaPreferences; Org.Apache.Cordova.Engine: the system web view engine and its clients).
// ConfigXmlParser reads Device.ResourceDirectory/xml/config.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Webkit;
using Org.Apache.Cordova.Engine;

namespace Org.Apache.Cordova
{
    public class CordovaPreferences
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Set(string name, string value) { values[name] = value; }
        public void Set(string name, bool value) { Set(name, value ? "true" : "false"); }
        public void Set(string name, int value) { Set(name, value.ToString(CultureInfo.InvariantCulture)); }
        // null when the preference is not set.
        public string Get(string name) { return values.TryGetValue(name, out var v) ? v : null; }
    }

    public class ConfigXmlParser
    {
        public CordovaPreferences Preferences { get; } = new CordovaPreferences();
        public List<PluginEntry> PluginEntries { get; } = new List<PluginEntry>();

        // A feature whose android-package names no creatable CordovaPlugin type is skipped.
        public void Parse(Context action)
        {
            string dir = Android.App.Device.ResourceDirectory;
            string path = dir == null ? null : Path.Combine(dir, "xml", "config.xml");
            if (path == null || !File.Exists(path)) return;
            foreach (var el in XDocument.Load(path).Root.Elements())
            {
                string name = (string)el.Attribute("name");
                if (el.Name.LocalName == "preference" && name != null)
                    Preferences.Set(name, (string)el.Attribute("value") ?? "");
                else if (el.Name.LocalName == "feature" && name != null)
                {
                    string className = el.Elements().Where(p => p.Name.LocalName == "param" && (string)p.Attribute("name") == "android-package")
                        .Select(p => (string)p.Attribute("value")).FirstOrDefault();
                    // Here plugins are created while the file is parsed. Cordova's parser records
                    // only the class name, and its PluginManager creates each plugin on first use.
                    var plugin = CreatePlugin(className);
                    if (plugin != null) PluginEntries.Add(new PluginEntry(name, plugin));
                }
            }
        }

        static CordovaPlugin CreatePlugin(string className)
        {
            if (string.IsNullOrEmpty(className)) return null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (Exception) { continue; }
                var t = types.FirstOrDefault(x => string.Equals(x.FullName, className, StringComparison.OrdinalIgnoreCase)
                    && typeof(CordovaPlugin).IsAssignableFrom(x) && !x.IsAbstract && x.GetConstructor(Type.EmptyTypes) != null);
                if (t != null) return (CordovaPlugin)Activator.CreateInstance(t);
            }
            return null;
        }
    }

    public class CordovaWebViewImpl
    {
        readonly SystemWebViewEngine engine;

        public CordovaWebViewImpl(SystemWebViewEngine engine) { this.engine = engine; }

        public PluginManager PluginManager { get; private set; }
        public string Url => engine.View.Url;

        // Keeps the plugins, ties the web view to this instance and gives it Cordova's clients where the app set
        // none. The LoadUrlTimeoutValue preference (ms) bounds page fetches.
        public void Init(ICordovaInterface cordova, IList<PluginEntry> pluginEntries, CordovaPreferences preferences)
        {
            var view = engine.View;
            view.CordovaWebView = this;
            if (view.WebViewClient == null) view.SetWebViewClient(new SystemWebViewClient(engine));
            if (view.WebChromeClient == null) view.SetWebChromeClient(new SystemWebChromeClient(engine));
            if (int.TryParse(preferences?.Get("LoadUrlTimeoutValue"), out int timeout) && timeout > 0) view.FetchTimeoutMs = timeout;
            PluginManager = new PluginManager(pluginEntries);
        }

        public void LoadUrl(string url) { engine.LoadUrl(url); }

        // The stand-in web view keeps no cache, so there is nothing to clear.
        public void ClearCache() { }

        public void ClearHistory() { engine.View.ClearHistory(); }
        public void StopLoading() { engine.View.StopLoading(); }

        // Stops loading and drops the plugins; later Exec calls find no plugin.
        public void HandleDestroy()
        {
            engine.View.StopLoading();
            PluginManager?.OnDestroy();
        }
    }
}

namespace Org.Apache.Cordova.Engine
{
    public class SystemWebView : WebView
    {
        public SystemWebView(Context context) : base(context)
        {
        }

        // The CordovaWebViewImpl that Init'd this view (null before).
        public CordovaWebViewImpl CordovaWebView { get; internal set; }
    }

    public class SystemWebViewEngine
    {
        public SystemWebViewEngine(SystemWebView webView) { View = webView; }

        public SystemWebView View { get; }

        public void LoadUrl(string url) { View.LoadUrl(url); }
    }

    /// <summary>
    /// This stub overrides none of WebViewClient's callbacks, so page starts, finishes, URL
    /// overrides and errors get the platform's defaults. Cordova's SystemWebViewClient overrides
    /// them and reports them to its engine.
    /// </summary>
    public class SystemWebViewClient : WebViewClient
    {
        protected readonly SystemWebViewEngine parentEngine;

        public SystemWebViewClient()
        {
        }

        public SystemWebViewClient(SystemWebViewEngine engine) { parentEngine = engine; }
    }

    /// <summary>
    /// This stub overrides none of WebChromeClient's callbacks. Cordova's version answers
    /// JavaScript alert, confirm and prompt itself, and prompt also carries its bridge calls.
    /// </summary>
    public class SystemWebChromeClient : WebChromeClient
    {
        protected readonly SystemWebViewEngine parentEngine;

        public SystemWebChromeClient(SystemWebViewEngine engine) { parentEngine = engine; }
    }
}
