/*
 * Exercises the message sync service end to end. Each test posts private or public messages, files
 * or server commands to its own InstituteServer, starts InstMsgSyncService with an Intent and
 * waits for the device to go idle. It then checks the Post and SyncUpdate tables, the SYS_SRC sync
 * state and the broadcasts the Recorder caught. The constructor gives every test a server with one
 * user, a settings file whose API and storage URLs point at that server, a started app and stored
 * credentials, so no test sees another's rows or broadcasts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Support.V4.Content;
using ApiServer;
using App;
using AppLib;
using PxtDroidCore;
using Xunit;

namespace Tests
{
    /// <summary>Message sync against the server stand-in; each test gets a fresh device, database and server.</summary>
    public class SyncTests : IClassFixture<TestHost>, IDisposable
    {
        /// <summary>
        /// Mobile and UserKey are registered on the server and stored as the client preferences, so
        /// the sync runs as this user. Private posts in the tests are addressed to Mobile, and
        /// public ones to null.
        /// </summary>
        const string Mobile = "0912000777", UserKey = "key-777";
        /// <summary>
        /// A fixed UTC instant for the index token test; the expected tokens there are this
        /// instant, or it shifted, written as year, month, day, hour and minute digits.
        /// </summary>
        static readonly DateTime At = new DateTime(2025, 3, 10, 12, 30, 0, DateTimeKind.Utc);
        /// <summary>
        /// xUnit builds a new SyncTests per test, so each test gets a new server separate from
        /// TestHost.Server; the constructor points the app's settings at this one.
        /// </summary>
        readonly InstituteServer server = new InstituteServer { InstCode = "T01" };
        readonly MainApplication app;
        readonly InstituteDal dal;
        /// <summary>
        /// Catches the local sync broadcasts and the app-wide MSGISERVERCOMMAND broadcast in one
        /// list, in arrival order.
        /// </summary>
        readonly Recorder heard = new Recorder();

        /// <summary>
        /// Every access locks Intents because OnReceive can run while a test is reading the list.
        /// </summary>
        sealed class Recorder : BroadcastReceiver
        {
            public readonly List<Intent> Intents = new List<Intent>();
            public override void OnReceive(Context context, Intent intent) { lock (Intents) Intents.Add(intent); }
            /// <summary>
            /// Returns a copy, so broadcasts arriving later cannot change a list that is being
            /// asserted on.
            /// </summary>
            public List<string> Actions() { lock (Intents) return Intents.Select(i => i.Action).ToList(); }
            public List<Intent> Of(string action) { lock (Intents) return Intents.Where(i => i.Action == action).ToList(); }
        }

        /// <summary>
        /// The order matters. Waiting for idle lets work left over from the previous test finish
        /// first. The user must exist on the server before the app starts. The data directory is
        /// cleared and the settings file rewritten before StartApp, so the app starts with an empty
        /// database and reads this test's URLs.
        /// </summary>
        public SyncTests(TestHost host)
        {
            Device.WaitForIdle(30000);
            server.Start();
            server.AddUser(Mobile, UserKey);
            // A JSON round trip copies the host's settings, so changing the URLs here leaves
            // host.Settings untouched for other tests.
            var settings = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(host.Settings));
            settings.ApiUrl = server.ApiUrl;
            settings.StorageUrl = server.StorageUrl;
            Device.Reset();
            Directory.Delete(Device.DataDirectory, true);
            File.WriteAllText(Path.Combine(Device.DataDirectory, AppSettings.FileName), JsonSerializer.Serialize(settings));
            app = host.StartApp();
            // The concrete InstituteDal is needed for the raw QueryRecords, Execute and GetItem
            // calls the helpers below make.
            dal = (InstituteDal)app.MainAppState.InstDal;
            // The credentials are stored after the app starts but before any Sync call; the sync
            // reads them under these preference keys.
            PlatformUtils.SetStringPreference(FConstants.prefNameSpace, FConstants.keyClientDataSource, Mobile);
            PlatformUtils.SetStringPreference(FConstants.prefNameSpace, FConstants.keyClientDataStore, UserKey);
            // These five actions are sent through LocalBroadcastManager, so they need the local
            // registration. MSGISERVERCOMMAND is registered on the app context instead.
            var local = new IntentFilter();
            foreach (var a in new[] { "SYNC_PROCESSINITIATED", "MSGPROCSGSUCCESS", "MSGIUNREADMSGCOUNT", "SYNC_PROCESSFAILED", "SYNC_PROCESSNGCOMPLETED" })
                local.AddAction(a);
            LocalBroadcastManager.GetInstance(app).RegisterReceiver(heard, local);
            app.RegisterReceiver(heard, new IntentFilter("MSGISERVERCOMMAND"));
        }

        /// <summary>
        /// Waits for a sync that may still be running before the server stops under it.
        /// </summary>
        public void Dispose()
        {
            Device.WaitForIdle(30000);
            server.Stop();
        }

        /// <summary>
        /// Fails the test if the service is still busy after 30 seconds; every check after a sync
        /// relies on it having finished.
        /// </summary>
        void Start(Intent intent)
        {
            app.StartService(intent);
            Assert.True(Device.WaitForIdle(30000), "sync did not end");
        }

        /// <summary>
        /// A null command sends the Intent without a "command" extra; the first theory shows this
        /// syncs just like an explicit "RecMsg".
        /// </summary>
        void Sync(string command = "RecMsg")
        {
            var intent = new Intent(app, typeof(InstMsgSyncService));
            Start(command == null ? intent : intent.PutExtra("command", command));
        }

        /// <summary>
        /// Ordering by ID keeps lists comparable across syncs, which the second-sync test relies on
        /// to show that no row was re-inserted.
        /// </summary>
        List<Post> Posts() => dal.QueryRecords<Post>("SELECT * FROM Post ORDER BY ID");
        List<SyncUpdate> Queue() => dal.QueryRecords<SyncUpdate>("SELECT * FROM SyncUpdate ORDER BY ID");
        /// <summary>
        /// The SYS_SRC row carries the private and public index tokens and the Source URL checked
        /// by the later tests.
        /// </summary>
        SyncState State() => dal.GetItem<SyncState>("SYS_SRC");

        /// <summary>
        /// Reads the enabled setting of the InternetChangeBCReceiver component. It is Default on a
        /// fresh device, and the sync changes it when it runs offline or reconnects.
        /// </summary>
        ComponentEnabledState ReceiverState() =>
            app.PackageManager.GetComponentEnabledSetting(new ComponentName(app, Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver))));

        /// <summary>
        /// Five server items go in, but only four become Post rows. The server command is broadcast
        /// and queued in SyncUpdate instead, and the unread count of 4 counts only the posts.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("RecMsg")]
        public void SyncStoresPrivateAndPublicPostsAndBroadcastsItsSteps(string command)
        {
            var data = Encoding.UTF8.GetBytes("Sat 8:00 Maths");
            // A file with the same name already exists, so the downloaded attachment must be saved
            // as "timetable (1).txt" and not overwrite it.
            File.WriteAllText(Path.Combine(app.MainAppState.MessageFilesPath, "timetable.txt"), "an older post's file");
            string text = server.PostMessage(Mobile, "Exam on Monday", "Office");
            string plain = server.PostMessage(Mobile, "Bring your ID", "Office", plain: true);
            string file = server.PostFile(Mobile, "timetable.txt", data, "Your timetable", "Office");
            string pub = server.PostMessage(null, "Holiday on Friday", "Head");
            string cmd = server.PostServerCommand(Mobile, "Please update", "UPDATE");

            Sync(command);

            var posts = Posts().ToDictionary(p => p.Key);
            Assert.Equal(new[] { text, plain, file, pub }.OrderBy(k => k), posts.Keys.OrderBy(k => k));
            Assert.Equal("Exam on Monday", posts[text].Txt);
            Assert.Equal("Bring your ID", posts[plain].Txt);
            Assert.Equal("Holiday on Friday", posts[pub].Txt);
            Assert.Equal("Head", posts[pub].PostedBy);
            var f = posts[file];
            // Type, local file name and State are checked together as stored for the file post;
            // the file's bytes must match what was posted.
            Assert.Equal((2, "timetable (1).txt", -2), (f.Type, f.LocalImageFileName, f.State));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(app.MainAppState.MessageFilesPath, f.LocalImageFileName)));

            var srid = Assert.Single(heard.Of("MSGISERVERCOMMAND"));
            Assert.Equal(("Please update", "UPDATE"), (srid.GetStringExtra("GNMESSAGE"), srid.GetStringExtra("COMMAND")));
            // The queue key joins the event key, "S-RID", the message and the command with
            // semicolons. For example, event key k gives "k;S-RID;Please update;UPDATE".
            Assert.Equal(cmd + ";S-RID;Please update;UPDATE", Assert.Single(Queue()).Key);
            Assert.Equal(4, Global.GetUnreadMessageCount());
            // Initiated comes first and completed last. One MSGPROCSGSUCCESS is sent per stored
            // post, and one unread-count broadcast whose message contains the new total.
            var actions = heard.Actions();
            Assert.Equal("SYNC_PROCESSINITIATED", actions.First());
            Assert.Equal("SYNC_PROCESSNGCOMPLETED", actions.Last());
            Assert.Equal(4, actions.Count(a => a == "MSGPROCSGSUCCESS"));
            Assert.Contains("to 4", Assert.Single(heard.Of("MSGIUNREADMSGCOUNT")).GetStringExtra("GNMESSAGE"));
            Assert.DoesNotContain("SYNC_PROCESSFAILED", actions);
        }

        /// <summary>
        /// The second sync must keep every row's ID and key, leave the unread count at 2 and send
        /// no unread-count broadcast. A delete posted on the server then removes the public post on
        /// the third sync.
        /// </summary>
        [Fact]
        public void SecondSyncAddsNothingAndDelRemovesAPost()
        {
            string keep = server.PostMessage(Mobile, "Exam on Monday");
            string gone = server.PostMessage(null, "Holiday on Friday");
            Sync();
            var first = Posts();
            Assert.Equal(2, first.Count);

            Sync();
            Assert.Equal(first.Select(p => (p.ID, p.Key)), Posts().Select(p => (p.ID, p.Key)));
            Assert.Equal(2, Global.GetUnreadMessageCount());
            // Skipping up to the last SYNC_PROCESSINITIATED limits the check to broadcasts of the
            // second sync.
            Assert.DoesNotContain("MSGIUNREADMSGCOUNT", heard.Actions().Skip(heard.Actions().LastIndexOf("SYNC_PROCESSINITIATED")));

            server.PostDelete(null, gone);
            Sync();
            Assert.Equal(keep, Assert.Single(Posts()).Key);
        }

        /// <summary>
        /// With Connectivity 0 the sync sends no request at all. It turns the receiver from Default
        /// to Enabled and only broadcasts its start and end.
        /// </summary>
        [Fact]
        public void OfflineSyncMakesNoRequestAndEnablesTheConnectivityReceiver()
        {
            server.PostMessage(Mobile, "Exam on Monday");
            Device.Connectivity = 0;
            Assert.Equal(ComponentEnabledState.Default, ReceiverState());

            Sync();

            Assert.Equal(0, server.RequestCount);
            Assert.Empty(Posts());
            Assert.Equal(ComponentEnabledState.Enabled, ReceiverState());
            Assert.Equal(new[] { "SYNC_PROCESSINITIATED", "SYNC_PROCESSNGCOMPLETED" }, heard.Actions());
        }

        /// <summary>
        /// A connectivity broadcast while still offline leaves the receiver enabled and makes no
        /// request. The same broadcast once online disables the receiver and runs a sync that
        /// stores the pending post.
        /// </summary>
        [Fact]
        public void ReconnectBroadcastDisablesTheReceiverAndSyncs()
        {
            string text = server.PostMessage(Mobile, "Exam on Monday");
            Device.Connectivity = 0;
            Sync();
            var change = new Intent("android.net.conn.CONNECTIVITY_CHANGE");
            Device.SendSystemBroadcast(change);
            Assert.True(Device.WaitForIdle(30000));
            Assert.Equal((ComponentEnabledState.Enabled, 0), (ReceiverState(), server.RequestCount));

            Device.Connectivity = 1;
            Device.SendSystemBroadcast(change);
            Assert.True(Device.WaitForIdle(30000), "sync did not end");

            Assert.Equal(ComponentEnabledState.Disabled, ReceiverState());
            Assert.Equal("Exam on Monday", Assert.Single(Posts(), p => p.Key == text).Txt);
        }

        /// <summary>
        /// While MainActivity is shown, the message of a server command received by the sync
        /// appears as a toast.
        /// </summary>
        [Fact]
        public void MainActivityToastsTheServerCommandOfASyncWhileShown()
        {
            server.PostServerCommand(Mobile, "Please update", "UPDATE");
            Device.Launch(typeof(MainActivity));

            Sync();

            lock (Device.Toasts) Assert.Contains("Please update", Device.Toasts);
        }

        /// <summary>
        /// Three commands give three queued keys. ClrPrcMsg gets a comma-separated list holding the
        /// post's key and the first and third queued keys.
        /// </summary>
        [Fact]
        public void ClearProcessedMessagesRemovesTheKeysItQueued()
        {
            string post = server.PostMessage(Mobile, "Exam on Monday");
            server.PostServerCommand(Mobile, "Please update", "UPDATE");
            server.PostServerCommand(Mobile, "Pay the fees");
            server.PostServerCommand(Mobile, "See the office");
            Sync();
            var queued = Queue().Select(q => q.Key).ToList();
            Assert.Equal(3, queued.Count);
            int before = heard.Of("MSGPROCSGSUCCESS").Count;

            Start(new Intent(app, typeof(InstMsgSyncService)).PutExtra("command", "ClrPrcMsg").PutExtra("msgs", post + "," + queued[0] + "," + queued[2]));

            // After ClrPrcMsg the queue holds the same three keys as before, and exactly one more
            // MSGPROCSGSUCCESS was sent.
            Assert.Equal(queued.OrderBy(k => k), Queue().Select(q => q.Key).OrderBy(k => k));
            Assert.Equal(before + 1, heard.Of("MSGPROCSGSUCCESS").Count);
        }

        /// <summary>
        /// A post deleted locally is not fetched again by later syncs. The command stays one queue
        /// row whose RetryCount reaches 3 over three syncs, and it is broadcast once per sync.
        /// </summary>
        [Fact]
        public void EachEventKeyIsQueuedOnceAcrossOverlappingLists()
        {
            string a = server.PostMessage(Mobile, "first");
            server.PostMessage(Mobile, "second");
            string cmd = server.PostServerCommand(Mobile, "Please update");
            Sync();
            Assert.Equal(2, Posts().Count);
            dal.Execute("DELETE FROM Post WHERE [Key]=?", a);

            Sync();
            Sync();

            Assert.DoesNotContain(Posts(), p => p.Key == a);
            Assert.Equal(3, Assert.Single(Queue(), q => q.Key.StartsWith(cmd)).RetryCount);
            Assert.Equal(3, heard.Of("MSGISERVERCOMMAND").Count);
        }

        /// <summary>
        /// After the first sync both tokens equal At. In the second sync the private token is the
        /// last event minus one day: At plus 5 hours minus 24 hours, i.e. 19 hours before At. The
        /// public token is At plus 2 days minus one day.
        /// </summary>
        [Fact]
        public void IndexTokensMoveBackOneDayFromTheLastEvent()
        {
            server.PostMessage(Mobile, "private", at: At);
            server.PostMessage(null, "public", at: At);
            Sync();
            Assert.Equal(("202503101230", "202503101230"), (State().IndexToken, State().PublicIndexToken));

            server.PostMessage(Mobile, "private 2", at: At.AddHours(5));
            server.PostMessage(null, "public 2", at: At.AddDays(2));
            Sync();
            Assert.Equal(4, Posts().Count);
            Assert.Equal(("202503091730", "202503111230"), (State().IndexToken, State().PublicIndexToken));
        }

        /// <summary>
        /// A queued command's RetryCount starts at 1 and rises by one per sync. Setting it to 23
        /// gives 24 after the next sync, and the sync after that drops the row yet still broadcasts
        /// the command, so there are 3 broadcasts in all.
        /// </summary>
        [Fact]
        public void FailedKeysCountRetriesAndAreDroppedAt25()
        {
            string cmd = server.PostServerCommand(Mobile, "Please update");
            Sync();
            string key = Assert.Single(Queue()).Key;
            Assert.Equal(1, Queue()[0].RetryCount);

            dal.Execute("UPDATE SyncUpdate SET RetryCount=? WHERE [Key]=?", 23, key);
            Sync();
            Assert.Equal(24, Assert.Single(Queue()).RetryCount);
            Sync();
            Assert.Empty(Queue());
            Assert.Equal(3, heard.Of("MSGISERVERCOMMAND").Count);
        }

        /// <summary>
        /// Once the server expires its update URLs, the sync must fetch a new Source and retry,
        /// still store the post made after the expiry, and send no failure broadcast.
        /// </summary>
        [Fact]
        public void EventList401FetchesNewUrlsAndTriesOnceMore()
        {
            server.PostMessage(Mobile, "first");
            Sync();
            string oldSource = State().Source;
            Assert.StartsWith(server.BaseUrl + "evt/", oldSource);
            server.ExpireUpdateUrls();
            string later = server.PostMessage(Mobile, "after the refresh");

            Sync();

            Assert.NotEqual(oldSource, State().Source);
            Assert.Equal("after the refresh", Assert.Single(Posts(), p => p.Key == later).Txt);
            Assert.DoesNotContain("SYNC_PROCESSFAILED", heard.Actions());
        }
    }
}
