/*
 * Drives the app's background services through started intents and checks their effects on Post
 * rows, files, preferences, unread counts and broadcasts. Each test instance starts the app
 * through TestHost and launches an activity, then registers relay receivers whose callbacks append
 * to calls. Dispose unregisters those receivers and waits for the device to go idle. Downloads are
 * served either by host.Server or by a Gate listener that holds each request until the test
 * answers it, which lets the queue test read post states while a download is still in flight.
 * Command and extra names come from DecodeString and are used only as keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Support.V4.Content;
using App;
using AppLib;
using PxtDroidCore;
using SkiaSharp;
using Xunit;
using Xunit.Abstractions;
using static Resources.StringDecoder;

namespace Tests
{
    /// <summary>Attachment downloads (FileSyncService), message maintenance (InstAppMsgService) and result relay.</summary>
    public class ServiceTests : IClassFixture<TestHost>, IDisposable
    {
        readonly TestHost host;
        readonly ITestOutputHelper output;
        readonly MainApplication app;
        readonly ApplicationState state;
        readonly Android.App.Activity act;
        /// <summary>
        /// Each entry records which relay got the call, the action, the result code, the ResultKey
        /// extra and whether the callback ran while holding Device.UiLock.
        /// </summary>
        readonly List<(string Tag, string Action, int Code, string Key, bool OnUi)> calls = new List<(string, string, int, string, bool)>();
        /// <summary>
        /// Remembers how each receiver was registered so that Dispose unregisters it through the
        /// same manager.
        /// </summary>
        readonly List<(bool Wide, BroadcastReceiver Receiver)> registered = new List<(bool, BroadcastReceiver)>();

        public ServiceTests(TestHost host, ITestOutputHelper output)
        {
            this.host = host;
            this.output = output;
            app = host.StartApp();
            state = app.MainAppState;
            act = Device.Launch(typeof(PxtDroidCore.Activity));
        }

        public void Dispose()
        {
            foreach (var (wide, r) in registered)
            {
                if (wide) act.UnregisterReceiver(r);
                else LocalBroadcastManager.GetInstance(act).UnregisterReceiver(r);
            }
            // Lets any service started during the test finish before the next test runs; the
            // result is not checked here.
            Device.WaitForIdle(20000);
        }

        /// <summary>Registers a relay as an activity does: locally or app-wide, its callback logging each call.</summary>
        void Relay(bool wide, bool answer, params string[] actions)
        {
            var tag = wide ? "wide" : "local";
            // The callback's return value goes back to AppServiceBroadcastReceiver;
            // MessageToastedOnlyWhenCallbackAnswersTrue shows that a toast appears only when it is
            // true.
            var receiver = new AppServiceBroadcastReceiver(act, (action, code, intent) =>
            {
                var call = (tag, action, code, intent.GetStringExtra("ResultKey"), Monitor.IsEntered(Device.UiLock));
                lock (calls) calls.Add(call);
                output.WriteLine("[callback] " + call);
                return answer;
            });
            var filter = new IntentFilter();
            foreach (var a in actions) filter.AddAction(a);
            if (wide) act.RegisterReceiver(receiver, filter);
            else LocalBroadcastManager.GetInstance(act).RegisterReceiver(receiver, filter);
            registered.Add((wide, receiver));
        }

        Post AddPost(string key, int type, string resId, string file, string from = "")
        {
            // Posts start at State -6, and the tests watch the state move to -5 while waiting
            // behind another download, -4 while being fetched, -2 after a successful download, or
            // -1 when the resource is missing or the post is cancelled.
            var post = new Post { Key = key, Type = type, Direction = 1, State = -6, ResId = resId, LocalImageFileName = file, FileExtension = Path.GetExtension(file), PostedBy = from };
            state.InstDal.SaveItem(post);
            return post;
        }

        /// <summary>
        /// Reads the stored row on every call so it reflects what the service wrote.
        /// </summary>
        int StateOf(string key) => state.InstDal.GetItem<Post>(key).State;

        // The intent InstMsgSyncService sends for a new file post (add, 3652); cancel is 3662.
        void FileSync(int command, string postId)
        {
            // The post's Key is sent as the post id, so the service finds the row that AddPost
            // saved.
            app.StartService(new Intent(app, typeof(FileSyncService)).PutExtra(DecodeString(3498), DecodeString(command)).PutExtra(DecodeString(3636), postId));
            output.WriteLine("[" + (command == 3652 ? "add" : "cancel") + "] " + postId + " -> state " + StateOf(postId));
        }

        void MsgService(int command, string extraKey = null, string extra = null)
        {
            var intent = new Intent(app, typeof(InstAppMsgService)).PutExtra("command", DecodeString(command));
            if (extraKey != null) intent.PutExtra(extraKey, extra);
            app.StartService(intent);
            // WaitForIdle returns false when the device is still busy after 20 seconds.
            Assert.True(Device.WaitForIdle(20000), "wake lock not released");
        }

        /// <summary>
        /// Builds a 40×30 solid red PNG in memory so that downloaded files can be compared byte for
        /// byte.
        /// </summary>
        static byte[] Png()
        {
            using (var bm = new SKBitmap(40, 30))
            {
                bm.Erase(SKColors.Red);
                using (var img = SKImage.FromBitmap(bm))
                    return img.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }
        }

        void ShowFiles(string title)
        {
            // Sorted listing of the data directory, skipping paths that contain ".nspStrg"; it is
            // for diagnostics only and nothing asserts on it.
            foreach (var f in Directory.GetFiles(Device.DataDirectory, "*", SearchOption.AllDirectories).Where(f => !f.Contains(".nspStrg")).OrderBy(f => f))
                output.WriteLine("[" + title + "] " + Path.GetRelativePath(Device.DataDirectory, f) + " " + new FileInfo(f).Length);
        }

        [Theory]
        [InlineData(true, -2)]
        [InlineData(false, -1)]
        public void DownloadOfImagePostEndsInState(bool onServer, int expected)
        {
            // When onServer is true the resource is published, so the download succeeds and the
            // post reaches -2; when false there is nothing to fetch and the post ends at -1. ResId
            // and the local file name share the same name.
            var png = Png();
            var name = "pic" + expected + ".png";
            if (onServer) host.Server.AddResource(png, name);
            AddPost("img" + expected, 2, name, name);

            FileSync(3652, "img" + expected);
            Assert.True(Device.WaitForIdle(20000), "worker did not finish");

            output.WriteLine("[done] state " + StateOf("img" + expected) + ", last progress " + state.BeingDownloadedState);
            ShowFiles("files");
            Assert.Equal(expected, StateOf("img" + expected));
            Assert.Equal(expected, state.PostProgress["img" + expected]);
            Assert.Null(state.WebRequestFileSync.WebReq);   // ExitService ran: the queue is empty
            var file = Path.Combine(state.MessageFilesPath, name);
            var thumb = Path.Combine(state.ThumbnailImagesPath, name);
            Assert.Equal(onServer, File.Exists(file));
            Assert.Equal(onServer, File.Exists(thumb));
            if (onServer)
            {
                Assert.Equal(png, File.ReadAllBytes(file));
                // A thumbnail that starts with FF D8, the JPEG start-of-image marker, shows the
                // PNG was stored as a JPEG thumbnail.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(thumb).Take(2));
                Assert.Equal(99, state.BeingDownloadedState);   // 100 of a one-chunk body, capped
            }
        }

        [Fact]
        public void QueueAddsOnceRunsOneAtATimeAndCancels()
        {
            using (var gate = new Gate())
            {
                // Pointing StorageUrl at the Gate lets the test decide when each download response
                // is sent.
                state.StorageUrl = gate.Url;
                foreach (var k in new[] { "q1", "q2", "q3" })
                    AddPost(k, 3, k + ".txt", k + ".txt");

                FileSync(3652, "q1");
                var r1 = gate.Next();
                // The request path is "/messages", a decoded segment and the post's ResId,
                // appended to the storage URL.
                Assert.EndsWith("/messages" + DecodeString(3678) + "q1.txt", r1.Request.Url.AbsolutePath);
                Assert.Equal(-4, StateOf("q1"));
                Assert.Equal("q1", state.BeingDownloadedPostId);

                FileSync(3652, "q1");   // repeat add of the running post: ignored
                FileSync(3652, "q2");
                FileSync(3652, "q3");
                Assert.Equal(new[] { -4, -5, -5 }, new[] { StateOf("q1"), StateOf("q2"), StateOf("q3") });
                Assert.Empty(gate.Requests);   // one worker: nothing else is fetched while q1 runs
                // DownloadQueue holds exactly one row for q1 even though q1 was added twice.
                Assert.Single(state.InstDal.QueryRecords<DownloadQueue>("SELECT * FROM DownloadQueue WHERE Key = ?", "q1"));

                FileSync(3662, "q2");   // queued: removed, state -1
                Assert.Equal(-1, StateOf("q2"));
                FileSync(3662, "q1");   // running: stays at the head, the abort is sent to its request
                Assert.Equal(-4, StateOf("q1"));

                // Answering q1 frees the single worker, which skips the cancelled q2 and fetches
                // q3 next.
                Gate.Answer(r1, new byte[] { 1, 2, 3 });
                var r3 = gate.Next();
                Assert.EndsWith("q3.txt", r3.Request.Url.AbsolutePath);
                Gate.Answer(r3, new byte[] { 4, 5 });
                Assert.True(Device.WaitForIdle(20000), "worker did not finish");
                Assert.Empty(gate.Requests);
                // q1 still ends at -2 after its cancel once the gate has answered its request in
                // full.
                Assert.Equal(new[] { -2, -1, -2 }, new[] { StateOf("q1"), StateOf("q2"), StateOf("q3") });
                Assert.Null(state.WebRequestFileSync.WebReq);

                FileSync(3662, "q3");   // not queued: state reset to -1, service exits again
                Assert.Equal(-1, StateOf("q3"));
                Assert.True(Device.WaitForIdle(20000));
            }
        }

        [Theory]
        [InlineData("Office")]
        [InlineData(null)]
        public void DeleteSenderMessagesBroadcastsAndResetsUnread(string sender)
        {
            // Both relayed actions must arrive with code 200 while holding UiLock: the first with
            // an empty ResultKey and the second carrying the sender, which is null when the
            // command had none.
            Relay(false, false, DecodeString(4142), DecodeString(4174));
            AddPost("m1", 2, "r1", "m1.png", "Office");
            File.WriteAllBytes(Path.Combine(state.MessageFilesPath, "m1.png"), Png());
            File.WriteAllBytes(Path.Combine(state.ThumbnailImagesPath, "m1.png"), Png());
            // The unread count is raised first so the test can see the command reset it to 0.
            Global.IncrementUnreadMessageCount();

            MsgService(3750, DecodeString(3858), sender);

            ShowFiles("after delete " + (sender ?? "all"));
            // The row count is only logged; whether m1 is removed for a given sender is not
            // asserted.
            output.WriteLine("[rows] " + state.InstDal.QueryRecords<Post>("SELECT * FROM Post").Count);
            Assert.Equal(0, Global.GetUnreadMessageCount());
            Assert.Equal(new[] { ("local", DecodeString(4142), 200, "", true), ("local", DecodeString(4174), 200, sender, true) }, calls);
        }

        [Fact]
        public void WipeAllResetsPreferenceAndBroadcasts()
        {
            Relay(false, false, DecodeString(4142));
            Global.IncrementUnreadMessageCount();
            // Writes "old" first so the assertion proves the command overwrote the preference with
            // the decoded value.
            PlatformUtils.SetStringPreference(DecodeString(2670), DecodeString(4294), "old");

            MsgService(3786);

            ShowFiles("after wipe");
            Assert.Equal(DecodeString(324), PlatformUtils.GetStringPreference(DecodeString(2670), DecodeString(4294), null));
            Assert.Equal(0, Global.GetUnreadMessageCount());
            Assert.Equal(new[] { ("local", DecodeString(4142), 200, "", true) }, calls);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EmptyTempFolder(bool folderExists)
        {
            Relay(false, false, DecodeString(4142), DecodeString(4174));
            // Only this decoded subfolder of TempStoragePath is emptied: its files go, the folder
            // is kept if it existed and is not created if it did not, top.jpg beside it survives,
            // and no broadcast is sent.
            var dir = Path.Combine(state.TempStoragePath, DecodeString(4338));
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (folderExists)
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "a.tmp"), "a");
                File.WriteAllText(Path.Combine(dir, "b.tmp"), "b");
            }
            File.WriteAllText(Path.Combine(state.TempStoragePath, "top.jpg"), "t");

            MsgService(3820);

            ShowFiles("after temp " + folderExists);
            Assert.Equal(folderExists, Directory.Exists(dir));
            if (folderExists) Assert.Empty(Directory.GetFiles(dir));
            Assert.True(File.Exists(Path.Combine(state.TempStoragePath, "top.jpg")));
            Assert.Empty(calls);
        }

        // kind 0: BaseIntentService.BroadcastCompletion(action, strategy, code, key); 1: its (Intent, strategy)
        // overload; 2: BaseStarterService.BroadcastCompletion(action, code), strategy unused.
        [Theory]
        [InlineData(0, 1, true, 1, 0)]
        [InlineData(0, 2, true, 1, 1)]
        [InlineData(0, 3, true, 1, 0)]
        [InlineData(0, 3, false, 0, 1)]
        [InlineData(0, 4, true, 1, 1)]
        [InlineData(1, 1, true, 1, 0)]
        [InlineData(1, 3, false, 0, 1)]
        [InlineData(1, 4, true, 0, 1)]
        [InlineData(2, 0, true, 0, 1)]
        public void CompletionReachesCallbacksByStrategy(int kind, int strategy, bool withLocal, int local, int wide)
        {
            // A wide relay is always registered and a local one only when withLocal is true. For
            // example, kind 0 with strategy 3 reaches the local relay when one exists and
            // otherwise the wide one, while strategy 2 reaches both.
            Relay(true, false, "DONE");
            if (withLocal) Relay(false, false, "DONE");

            if (kind == 0) new InstAppMsgService().BroadcastCompletion("DONE", strategy, 7, "k");
            else if (kind == 1) new InstAppMsgService().BroadcastCompletion(new Intent("DONE").PutExtra("ResultCode", 7).PutExtra("ResultKey", "k"), strategy);
            else new FileSyncService().BroadcastCompletion("DONE", 7);

            Assert.Equal(local, calls.Count(c => c.Tag == "local"));
            Assert.Equal(wide, calls.Count(c => c.Tag == "wide"));
            // Every delivered call carries code 7 and runs holding UiLock; the key is "k" except
            // for the BaseStarterService overload, which sends none.
            Assert.All(calls, c => Assert.Equal(("DONE", 7, kind == 2 ? null : "k", true), (c.Action, c.Code, c.Key, c.OnUi)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MessageToastedOnlyWhenCallbackAnswersTrue(bool answer)
        {
            Relay(true, answer, "MSGISERVERCOMMAND");
            // The toast list is cleared under its own lock before the broadcast so that only this
            // message can appear.
            lock (Device.Toasts) Device.Toasts.Clear();

            // Strategy 4 on the (Intent, strategy) overload reaches only the wide relay, so calls
            // gets a single entry.
            new InstAppMsgService().BroadcastCompletion(new Intent("MSGISERVERCOMMAND").PutExtra("GNMESSAGE", "Server says hi"), 4);

            Assert.Single(calls);
            Assert.Equal(answer ? new[] { "Server says hi" } : new string[0], Device.Toasts);
        }

        /// <summary>A storage server in front of the app whose answers the test gives, one request at a time.</summary>
        sealed class Gate : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly BlockingCollection<HttpListenerContext> Requests = new BlockingCollection<HttpListenerContext>();
            public readonly string Url;

            public Gate()
            {
                // Binding port 0 makes the OS pick a free port; the probe is then stopped so that
                // HttpListener can take the same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/storage/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // A background thread moves each incoming request into Requests; GetContext throws
                // once the listener is closed, and the catch ends the loop quietly.
                new Thread(() => { try { while (true) Requests.Add(listener.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
            }

            public HttpListenerContext Next()
            {
                // Fails the test if no request arrives within 20 seconds.
                Assert.True(Requests.TryTake(out var ctx, 20000), "no request reached the server");
                return ctx;
            }

            /// <summary>
            /// Setting ContentLength64 before writing sends a fixed-length body, and Close
            /// completes the response so the service's request can finish.
            /// </summary>
            public static void Answer(HttpListenerContext ctx, byte[] data)
            {
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }

            public void Dispose() { listener.Close(); }
        }
    }
}
