// Stands in for the institute's server: an in-memory HTTP server on 127.0.0.1 that answers the app's
// web API requests, its event lists, message bodies, stored resources, the web-content package and the portal's pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ApiServer
{
    /// <summary>A message the app sent with SendPublicMsg, as the server received it.</summary>
    public class ReceivedMessage
    {
        public string Id, Type, ResId, ResName, SizeText, Text;
    }

    public class InstituteServer : IDisposable
    {
        private class Event { public string Owner, Stamp, Key; public long Seq; }

        private static readonly System.Text.Json.JsonSerializerOptions Json = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _users = new Dictionary<string, string>();
        private readonly List<Event> _events = new List<Event>();
        private readonly Dictionary<string, string> _bodies = new Dictionary<string, string>();
        private readonly Dictionary<string, byte[]> _resources = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, string> _urlOwners = new Dictionary<string, string>();
        private readonly List<string> _sessions = new List<string>();
        private readonly Dictionary<string, byte[]> _content = new Dictionary<string, byte[]>();
        private HttpListener _listener;
        private long _seq;
        private int _requests;
        // When an event was last added (UTC, whole seconds, as HTTP dates carry them).
        private DateTime _eventsChanged = Seconds(DateTime.UtcNow);

        /// <summary>When set, API requests must carry this institute code.</summary>
        public string InstCode { get; set; }
        /// <summary>The theme file served at ThemeUrl; null answers 404.</summary>
        public string Theme { get; set; }
        /// <summary>The server's clock (UTC); stamps of events and base indexes come from it.</summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
        public List<ReceivedMessage> Received { get; } = new List<ReceivedMessage>();
        /// <summary>How many HTTP requests the server has answered.</summary>
        public int RequestCount => Volatile.Read(ref _requests);

        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";
        public string ApiUrl => BaseUrl + "api/";
        public string StorageUrl => BaseUrl + "storage/";
        public string ContentUrl => BaseUrl + "content/package.zip";
        public string ThemeUrl => BaseUrl + "content/theme";

        /// <summary>Starts listening; port 0 picks a free port.</summary>
        public void Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            var listener = _listener;
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        public void Stop()
        {
            var l = _listener;
            _listener = null;
            if (l != null && l.IsListening)
                l.Close();
        }

        public void Dispose() => Stop();

        public void AddUser(string mobileNo, string key)
        {
            lock (_lock) _users[mobileNo] = key;
        }

        /// <summary>Stores a resource and returns its name (a new one when name is null).</summary>
        public string AddResource(byte[] data, string name = null)
        {
            lock (_lock)
            {
                name ??= "r" + NewId(Clock());
                _resources[name] = data;
                return name;
            }
        }

        /// <summary>Adds a file (path inside the package) to the web-content package.</summary>
        public void AddContentFile(string path, byte[] data)
        {
            lock (_lock) _content[path.Replace('\\', '/')] = data;
        }

        public void AddContentFolder(string dir)
        {
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                AddContentFile(Path.GetRelativePath(dir, f), File.ReadAllBytes(f));
        }

        /// <summary>Posts a text message to a user (mobileNo) or to the public list (null); returns its id.
        /// The text is sent base64-encoded, or as it is when plain.</summary>
        public string PostMessage(string mobileNo, string text, string from = "", DateTime? at = null, string fromUser = "", bool plain = false)
        {
            var body = Body("M", text, from, fromUser);
            if (plain)
            {
                body["txte"] = "";
                body["txt"] = text ?? "";
            }
            return AddMessage(mobileNo, Utc(at), body);
        }

        /// <summary>Posts a file message: the data is stored as a resource; returns the message id.</summary>
        public string PostFile(string mobileNo, string fileName, byte[] data, string text = "", string from = "", DateTime? at = null, string fromUser = "")
        {
            var body = Body("F", text, from, fromUser);
            body["res"] = AddResource(data);
            body["resn"] = fileName;
            body["szt"] = SizeText(data.Length);
            return AddMessage(mobileNo, Utc(at), body);
        }

        /// <summary>Posts a DEL event for a message id.</summary>
        public void PostDelete(string mobileNo, string messageId, DateTime? at = null)
        {
            lock (_lock)
            {
                _bodies.Remove(messageId);
                AddEvent(mobileNo, Utc(at), messageId + ";DEL");
            }
        }

        /// <summary>Posts an S-RID server command event (message and command must not contain ';'); returns its id.</summary>
        public string PostServerCommand(string mobileNo, string message, string command = null, DateTime? at = null)
        {
            lock (_lock)
            {
                var time = Utc(at);
                var id = NewId(time);
                AddEvent(mobileNo, time, id + ";S-RID;" + message + (command == null ? "" : ";" + command));
                return id;
            }
        }

        /// <summary>Makes every update URL issued so far answer 401; GetUpdatesUrl issues new ones.</summary>
        public void ExpireUpdateUrls()
        {
            lock (_lock) _urlOwners.Clear();
        }

        /// <summary>Reads users, messages, S-RID commands, resources and the theme from a data file (see sample-data.json).</summary>
        public void LoadData(string file)
        {
            var root = JsonNode.Parse(File.ReadAllText(file));
            InstCode = (string)root["instCode"] ?? InstCode;
            Theme = (string)root["theme"] ?? Theme;
            foreach (var u in root["users"]?.AsArray() ?? new JsonArray())
                AddUser((string)u["mobileNo"], (string)u["key"]);
            foreach (var r in root["resources"]?.AsArray() ?? new JsonArray())
                AddResource(Convert.FromBase64String((string)r["dataB64"]), (string)r["name"]);
            foreach (var m in root["messages"]?.AsArray() ?? new JsonArray())
            {
                var at = m["at"] == null ? (DateTime?)null : DateTime.Parse((string)m["at"]).ToUniversalTime();
                string to = (string)m["to"], text = (string)m["text"] ?? "", from = (string)m["from"] ?? "", fileName = (string)m["file"];
                if (fileName == null)
                    PostMessage(to, text, from, at, "", (bool?)m["plain"] ?? false);
                else
                    PostFile(to, fileName, Convert.FromBase64String((string)m["dataB64"] ?? ""), text, from, at);
            }
            foreach (var c in root["commands"]?.AsArray() ?? new JsonArray())
                PostServerCommand((string)c["to"], (string)c["message"], (string)c["command"],
                    c["at"] == null ? (DateTime?)null : DateTime.Parse((string)c["at"]).ToUniversalTime());
        }

        private static DateTime Seconds(DateTime t) => new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

        private DateTime Utc(DateTime? at) => at == null ? Clock() : at.Value.Kind == DateTimeKind.Local ? at.Value.ToUniversalTime() : at.Value;

        private string NewId(DateTime at) => at.ToString("yyyyMMddHHmm") + (++_seq).ToString("D6");

        private static string SizeText(long n) =>
            n < 1024 ? n + " B" : n < 1048576 ? (n / 1024.0).ToString("0.#") + " KB" : (n / 1048576.0).ToString("0.#") + " MB";

        private JsonObject Body(string type, string text, string from, string fromUser) => new JsonObject
        {
            ["type"] = type, ["vrsn"] = "1", ["txte"] = "base64", ["txt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")),
            ["pusr"] = fromUser ?? "", ["posr"] = from ?? "", ["vs"] = 1
        };

        private string AddMessage(string mobileNo, DateTime at, JsonObject body)
        {
            lock (_lock)
            {
                var id = NewId(at);
                body["key"] = id;
                body["ti"] = DateTime.SpecifyKind(at, DateTimeKind.Utc).ToString("o");
                _bodies[id] = body.ToJsonString(Json);
                AddEvent(mobileNo, at, id + ";MESSAGE");
                return id;
            }
        }

        private void AddEvent(string mobileNo, DateTime at, string key)
        {
            _eventsChanged = Seconds(DateTime.UtcNow);
            _events.Add(new Event
            {
                Owner = mobileNo, Stamp = at.ToString("yyyyMMddHHmm"), Seq = ++_seq,
                Key = string.IsNullOrEmpty(mobileNo) ? key : mobileNo + "&" + key
            });
        }

        private void Handle(HttpListenerContext ctx)
        {
            int status;
            byte[] data = null;
            Interlocked.Increment(ref _requests);
            var type = "application/json; charset=utf-8";
            try
            {
                var path = ctx.Request.Url.AbsolutePath;
                if (path.StartsWith("/api/") && ctx.Request.HttpMethod == "POST")
                {
                    string text;
                    using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        text = sr.ReadToEnd();
                    JsonNode answer;
                    (status, answer) = Api(path.Substring(5).ToLowerInvariant(), JsonNode.Parse(text) as JsonObject ?? new JsonObject());
                    data = Encoding.UTF8.GetBytes((answer ?? new JsonObject()).ToJsonString(Json));
                }
                else if (path.StartsWith("/evt/") || path.StartsWith("/pevt/"))
                    (status, data) = Events(path.Substring(path.IndexOf('/', 1) + 1), ctx.Request.Url.Query, ctx.Request.Headers["If-Modified-Since"]);
                else if (path.StartsWith("/storage/"))
                {
                    (status, data) = Storage(Uri.UnescapeDataString(path.Substring(9)));
                    type = "application/octet-stream";
                }
                else if (path == "/content/package.zip")
                {
                    (status, data) = Package();
                    type = "application/zip";
                }
                else if (path == "/content/theme")
                {
                    var theme = Theme;
                    (status, data) = theme == null ? (404, null) : (200, Encoding.UTF8.GetBytes(theme));
                    type = "text/html; charset=utf-8";
                }
                else if (path.StartsWith("/portal/"))
                {
                    // The portal's pages are the content folder's; a folder answers its index.html.
                    var name = Uri.UnescapeDataString(path.Substring(8));
                    lock (_lock)
                        (status, data) = _content.TryGetValue(name == "" || name.EndsWith("/") ? name + "index.html" : name, out var page) ? (200, page) : (404, null);
                    type = "text/html; charset=utf-8";
                }
                else
                    status = 404;
            }
            catch (Exception e) when (e is FormatException || e is System.Text.Json.JsonException || e is InvalidOperationException)
            {
                status = 400;
            }
            catch (Exception)
            {
                status = 500;
            }
            try
            {
                ctx.Response.StatusCode = status;
                data ??= Array.Empty<byte>();
                // JSON and text are compressed when the request asks for gzip, as web servers do.
                if (status == 200 && data.Length > 0 && (type.StartsWith("application/json") || type.StartsWith("text/")) && (ctx.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
                            gz.Write(data, 0, data.Length);
                        data = ms.ToArray();
                    }
                    ctx.Response.AddHeader("Content-Encoding", "gzip");
                }
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        private (int, JsonNode) Api(string route, JsonObject req)
        {
            if (!string.IsNullOrEmpty(InstCode) && (string)req["instCode"] != InstCode)
                return (403, null);
            lock (_lock)
            {
                switch (route)
                {
                    case "getupdatesurl":
                    {
                        string mobileNo = (string)req["mobileNo"], key = (string)req["key"];
                        var answer = new JsonObject { ["url"] = "", ["publicurl"] = NewUrl("pevt/", "") };
                        if (!string.IsNullOrEmpty(mobileNo))
                        {
                            if (!_users.TryGetValue(mobileNo, out var k) || k != key)
                                return (403, null);
                            answer["url"] = NewUrl("evt/", mobileNo);
                        }
                        return (200, answer);
                    }
                    case "getbaseindex":
                        // A new device's lists start at the oldest event held, so its first sync gets all of them.
                        return (200, new JsonObject { ["bi"] = _events.Select(e => e.Stamp).DefaultIfEmpty(Clock().ToString("yyyyMMddHHmm")).Min(StringComparer.Ordinal) });
                    case "createmsgresource":
                    {
                        var b64 = (string)req["b64Data"];
                        if (string.IsNullOrEmpty(b64))
                            return (400, null);
                        var name = "r" + NewId(Clock());
                        _resources[name] = Convert.FromBase64String(b64);
                        return (200, new JsonObject { ["postresname"] = name });
                    }
                    case "initpublicmsg":
                    {
                        var sk = Guid.NewGuid().ToString("N");
                        _sessions.Add(sk);
                        return (200, new JsonObject { ["sessionkey"] = sk });
                    }
                    case "sendpublicmsg":
                        return (SendPublicMsg(req), new JsonObject());
                }
            }
            return (404, null);
        }

        private string NewUrl(string kind, string owner)
        {
            var token = Guid.NewGuid().ToString("N");
            _urlOwners[token] = owner;
            return BaseUrl + kind + token;
        }

        private int SendPublicMsg(JsonObject req)
        {
            // The header is encrypted with the app's session secret, which the server cannot read; it
            // must be present, and a session key this server issued is used up by the send.
            if (string.IsNullOrEmpty((string)req["msgHeader"]))
                return 400;
            if (_sessions.Count == 0)
                return 403;
            var r = new ReceivedMessage
            {
                Type = (string)req["msgType"], ResId = (string)req["msgResId"], ResName = (string)req["msgResName"],
                SizeText = (string)req["msgResSize"], Text = Encoding.UTF8.GetString(Convert.FromBase64String((string)req["msgTextB64"] ?? ""))
            };
            var hasRes = !string.IsNullOrEmpty(r.ResId);
            if (hasRes && (!_resources.ContainsKey(r.ResId) || string.IsNullOrEmpty(r.ResName)))
                return 404;
            _sessions.RemoveAt(0);
            var body = Body(hasRes ? "F" : "M", r.Text, "", "");
            if (hasRes)
            {
                body["res"] = r.ResId;
                body["resn"] = r.ResName;
                body["szt"] = r.SizeText ?? "";
            }
            r.Id = AddMessage(null, Clock(), body);
            Received.Add(r);
            return 200;
        }

        /// <summary>
        /// Private: "?getpub=0&amp;idx=MOBILE&amp;TOKEN'"; public: "?getpub=0&amp;idx=TOKEN'". The TOKEN's first 12
        /// characters are a yyyyMMddHHmm stamp; events at or after it are listed in order. An If-Modified-Since
        /// at or after the last added event answers 304 Not Modified, as HTTP's conditional GET does.
        /// </summary>
        private (int, byte[]) Events(string urlToken, string query, string ifModifiedSince)
        {
            string idx = null, token = null;
            foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = Uri.UnescapeDataString(part);
                if (p.StartsWith("idx="))
                    idx = p.Substring(4);
                else if (!p.Contains('='))
                    token = p;
            }
            lock (_lock)
            {
                if (!_urlOwners.TryGetValue(urlToken, out var owner))
                    return (401, null);
                var isPublic = owner == "";
                if (isPublic)
                    token = idx;
                else if (idx != owner)
                    return (403, null);
                token = token?.TrimEnd('\'');
                if (token == null || token.Length < 12 || !DateTime.TryParseExact(token.Substring(0, 12), "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out _))
                    return (400, null);
                if (DateTime.TryParse(ifModifiedSince, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal, out var since) && since >= _eventsChanged)
                    return (304, null);
                var from = token.Substring(0, 12);
                var list = new JsonArray();
                foreach (var e in _events.Where(e => (isPublic ? string.IsNullOrEmpty(e.Owner) : e.Owner == owner) && string.CompareOrdinal(e.Stamp, from) >= 0)
                             .OrderBy(e => e.Stamp, StringComparer.Ordinal).ThenBy(e => e.Seq))
                    list.Add(new JsonObject { ["key"] = e.Key });
                return (200, Encoding.UTF8.GetBytes(new JsonObject { ["evt"] = list }.ToJsonString(Json)));
            }
        }

        /// <summary>
        /// "STORAGEID/msg/ID" is a message body. Any other path is a resource whose name ends the path, so the
        /// app's hidden separator between storage id and resource name (a marker here) needs no knowing.
        /// </summary>
        private (int, byte[]) Storage(string rest)
        {
            lock (_lock)
            {
                var m = rest.LastIndexOf("/msg/", StringComparison.Ordinal);
                if (m >= 0)
                    return _bodies.TryGetValue(rest.Substring(m + 5), out var body) ? (200, Encoding.UTF8.GetBytes(body)) : (404, null);
                var name = _resources.Keys.Where(k => rest.EndsWith(k, StringComparison.Ordinal)).OrderByDescending(k => k.Length).FirstOrDefault();
                return name == null ? (404, null) : (200, _resources[name]);
            }
        }

        private (int, byte[]) Package()
        {
            lock (_lock)
            {
                if (_content.Count == 0)
                    return (404, null);
                using (var ms = new MemoryStream())
                {
                    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                        foreach (var f in _content)
                            using (var s = zip.CreateEntry(f.Key).Open())
                                s.Write(f.Value, 0, f.Value.Length);
                    return (200, ms.ToArray());
                }
            }
        }
    }
}
