// Stand-in for Apache Cordova's plugin side (Org.Apache.Cordova): plugins, their entries and manager, callback
// contexts and results. PluginManager.Exec does what cordova.exec from a page does; CallbackContext records the
// results a plugin sends, so the host can wait for them as the page's JavaScript would.
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Org.Json;

namespace Org.Apache.Cordova
{
    // The app's Cordova interfaces implement Cordova's members; nothing in the stand-in calls them.
    public interface ICordovaInterface
    {
    }

    public class CordovaPlugin
    {
        // false: unknown action (Cordova then reports InvalidAction).
        public virtual bool Execute(string action, JSONArray args, CallbackContext callbackContext) { return false; }
        // null: no opinion on the URL.
        public virtual Java.Lang.Boolean ShouldAllowNavigation(string url) { return null; }
        public virtual Java.Lang.Boolean ShouldAllowRequest(string url) { return null; }
        public virtual Java.Lang.Boolean ShouldOpenExternalUrl(string url) { return null; }
    }

    public class PluginEntry
    {
        public PluginEntry(string service, CordovaPlugin plugin)
        {
            Service = service;
            Plugin = plugin;
        }

        public string Service { get; }
        public CordovaPlugin Plugin { get; }
    }

    public class PluginResult
    {
        // Values as Cordova's JavaScript side numbers them.
        public enum Status { NoResult = 0, Ok = 1, ClassNotFoundException = 2, InvalidAction = 7, JsonException = 8, Error = 9 }

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public PluginResult(Status status, string message)
        {
            ResultStatus = status;
            Message = JsonSerializer.Serialize(message, Json);
        }

        public PluginResult(Status status, JSONArray message)
        {
            ResultStatus = status;
            Message = message.ToString();
        }

        public Status ResultStatus { get; }
        // The message as JSON text: a string message as a JSON string, an array as its JSON text.
        public string Message { get; }
        public bool KeepCallback { get; set; }
    }

    public class CallbackContext
    {
        readonly List<PluginResult> results = new List<PluginResult>();
        int waited;
        bool finished;

        public CallbackContext(string callbackId) { CallbackId = callbackId; }

        public string CallbackId { get; }

        // Host side: every result the plugin sent, in order.
        public IList<PluginResult> Results { get { lock (results) return results.ToArray(); } }

        // As in Cordova, a result without KeepCallback finishes the call; later results are dropped.
        public void SendPluginResult(PluginResult result)
        {
            lock (results)
            {
                if (finished) return;
                finished = !result.KeepCallback;
                results.Add(result);
                Monitor.PulseAll(results);
            }
        }

        // Host side: the next result not yet returned by this method (the first one on the first call);
        // null when none arrives within timeoutMs.
        public PluginResult WaitForResult(int timeoutMs)
        {
            long end = Environment.TickCount64 + timeoutMs;
            lock (results)
            {
                while (waited >= results.Count)
                {
                    long left = end - Environment.TickCount64;
                    if (left <= 0) return null;
                    Monitor.Wait(results, (int)left);
                }
                return results[waited++];
            }
        }
    }

    public class PluginManager
    {
        readonly Dictionary<string, CordovaPlugin> plugins = new Dictionary<string, CordovaPlugin>();

        public PluginManager(IEnumerable<PluginEntry> entries)
        {
            if (entries != null)
                foreach (var e in entries) plugins[e.Service] = e.Plugin;
        }

        // Host side: what cordova.exec(success, fail, service, action, args) from the page does. rawArgs is the
        // arguments' JSON array text. Returns the call's CallbackContext to wait on.
        public CallbackContext Exec(string service, string action, string callbackId, string rawArgs)
        {
            var cb = new CallbackContext(callbackId);
            CordovaPlugin plugin;
            lock (plugins) plugins.TryGetValue(service ?? "", out plugin);
            if (plugin == null)
            {
                cb.SendPluginResult(new PluginResult(PluginResult.Status.ClassNotFoundException, service));
                return cb;
            }
            JSONArray args;
            try
            {
                args = new JSONArray(string.IsNullOrEmpty(rawArgs) ? "[]" : rawArgs);
            }
            catch (Exception e)
            {
                cb.SendPluginResult(new PluginResult(PluginResult.Status.JsonException, e.Message));
                return cb;
            }
            try
            {
                if (!plugin.Execute(action, args, cb))
                    cb.SendPluginResult(new PluginResult(PluginResult.Status.InvalidAction, action));
            }
            catch (Exception e)
            {
                cb.SendPluginResult(new PluginResult(PluginResult.Status.Error, e.Message));
            }
            return cb;
        }

        internal void OnDestroy()
        {
            lock (plugins) plugins.Clear();
        }
    }
}
