/*
 * Posts a request object as JSON to one route of a web API and fills a response object from the
 * JSON answer; it also downloads files with progress reports. A subclass fixes the route and the
 * In and Out types, callers fill In, run Execute or ExecuteAsync, then read ResultCode and Out.
 * Network and HTTP failures don't throw: they show only in ResultCode or the download's return
 * value, with 0 meaning no HTTP status came back.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PxtDroidCore
{
    /// <summary>Holds the web request in flight so another party can abort it.</summary>
    public class ControlledWebRequest
    {
        public WebRequest WebReq { get; set; }
    }

    /// <summary>
    /// A call of the institute's web API: the In object, with the app version and institute code,
    /// is posted as JSON to apiUrl + route, and the JSON answer fills Out.
    /// </summary>
    public abstract class WebApiRequest<TIn, TOut> where TIn : new() where TOut : new()
    {
        /// <summary>
        /// IncludeFields makes public fields of the In and Out types take part, not only
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true };
        private readonly string _url;
        private readonly int _appInternalVersion;
        private readonly string _instCode;

        public TIn In { get; } = new TIn();
        public TOut Out { get; private set; } = new TOut();
        /// <summary>The HTTP status of the last call, or 0 when the server could not be reached.</summary>
        public int ResultCode { get; private set; }

        protected WebApiRequest(string apiUrl, int appInternalVersion, string instCode, string route)
        {
            _url = apiUrl + route;
            _appInternalVersion = appInternalVersion;
            _instCode = instCode;
        }

        public void Execute(WebRequest webReq, bool keepAlive, int timeoutSeconds)
        {
            // Blocks until done; since every await inside uses ConfigureAwait(false), the
            // continuations never need the blocked thread.
            ExecuteAsync(webReq, keepAlive, timeoutSeconds).GetAwaiter().GetResult();
        }

        /// <summary>webReq, when given, is an earlier request of the caller whose credentials are reused.</summary>
        public async Task ExecuteAsync(WebRequest webReq, bool keepAlive, int timeoutSeconds)
        {
            // Anything but a JSON object from In starts an empty body, and the two keys below
            // overwrite same-named members of In. This runs before the try, so its errors reach
            // the caller.
            var body = JsonSerializer.SerializeToNode(In, JsonOptions) as JsonObject ?? new JsonObject();
            body["appInternalVersion"] = _appInternalVersion;
            body["instCode"] = _instCode;
            var data = Encoding.UTF8.GetBytes(body.ToJsonString());
            // Reset so a failure before any response reports 0, not the previous call's status.
            ResultCode = 0;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(_url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.KeepAlive = keepAlive;
                req.Proxy = null;
                // One limit in milliseconds, both for getting the stream and the response and for
                // each read or write: 30 gives 30000.
                req.Timeout = req.ReadWriteTimeout = timeoutSeconds * 1000;
                if (webReq != null)
                    req.Credentials = webReq.Credentials;
                req.ContentLength = data.Length;
                using (var rs = await req.GetRequestStreamAsync().ConfigureAwait(false))
                    await rs.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                using (var resp = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    var text = await sr.ReadToEndAsync().ConfigureAwait(false);
                    // Set before parsing, so a body that fails to parse keeps this status and the
                    // previous Out, since the JsonException catch does nothing.
                    ResultCode = (int)resp.StatusCode;
                    if (!string.IsNullOrWhiteSpace(text))
                        Out = JsonSerializer.Deserialize<TOut>(text, JsonOptions) ?? new TOut();
                }
            }
            catch (WebException we) when (we.Response is HttpWebResponse r)
            {
                ResultCode = (int)r.StatusCode;
                r.Dispose();
            }
            catch (JsonException)
            {
            }
            catch (Exception)
            {
                ResultCode = 0;
            }
        }

        /// <summary>Downloads url to filePath (through a .tmp file) and returns the HTTP status, 0 when unreachable.</summary>
        public async Task<int> DownloadFileAsync(string url, string filePath, string title, FileTransferProgressIndicator progress, ControlledWebRequest cwr)
        {
            // The body goes to this side file and is moved into place only when complete, so
            // filePath never holds a partial download.
            var tmpPath = filePath + ".tmp";
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = null;
                // Published before the response is awaited so its holder can abort the transfer,
                // which then ends in one of the catches below.
                if (cwr != null)
                    cwr.WebReq = req;
                using (var resp = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                {
                    // ContentLength is -1 when the server sends none; progress and the size check
                    // below are then skipped.
                    var length = resp.ContentLength;
                    using (var s = resp.GetResponseStream())
                    using (var fs = File.Create(tmpPath))
                    {
                        var buffer = new byte[16384];
                        long total = 0;
                        int n, lastPercent = -1;
                        while ((n = await s.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            await fs.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                            total += n;
                            // For 8192 of 65536 bytes this gives 12; reporting only on change
                            // means at most 101 calls.
                            var percent = length > 0 ? (int)(100L * total / length) : -1;
                            if (percent >= 0 && percent != lastPercent)
                                progress?.SetProgress(lastPercent = percent);
                        }
                        // A body whose size differs from the announced one returns 409 before the
                        // move, so the target is untouched and the finally removes the side file.
                        if (length >= 0 && total != length)
                            return (int)HttpStatusCode.Conflict;
                    }
                    File.Move(tmpPath, filePath, true);
                    return (int)resp.StatusCode;
                }
            }
            catch (WebException we) when (we.Response is HttpWebResponse r)
            {
                var code = (int)r.StatusCode;
                r.Dispose();
                return code;
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                // After a successful move the side file is gone, so this only clears what a failed
                // or rejected download left.
                if (File.Exists(tmpPath))
                    File.Delete(tmpPath);
            }
        }
    }
}
