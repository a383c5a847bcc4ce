/*
 * Pulls message events for a registered user and for a public channel from a web service and turns
 * them into stored posts, running as an Android intent service. OnHandleIntent picks a path from
 * the service command. With no command or "RecMsg" it calls ProcessClientUpdatedMessage, which
 * runs FetchAndProcessUpdates and, on a 401/403-style answer, refreshes the feed URLs with
 * GetUpdatesUrl and tries once more. FetchAndProcessUpdates reads the SYS_SRC SyncState row for
 * URLs and index tokens, queues each unseen event key as a SyncUpdate row, and then drains that
 * queue through ProcessEventKey, which deletes, downloads or relays each event. The instance
 * fields are filled at the start of every OnHandleIntent call and must be set before any private
 * method runs; the static download helpers need none of them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using PxtDroidCore;

namespace AppLib
{
    /// <summary>
    /// The shared ApplicationState flag IsMsgSyncCallInProgress is raised at the start of each
    /// intent and lowered on the offline and finished paths. A SYNC_PROCESSINITIATED broadcast goes
    /// out before the work and SYNC_PROCESSNGCOMPLETED after it.
    /// </summary>
    [Service]
    public class InstMsgSyncService : BaseIntentService
    {
        /// <summary>
        /// Data access for the institute database, read from the app state for each intent; when it
        /// is null, the handler stops before any sync.
        /// </summary>
        private InstituteDal _instDal;
        private ApplicationState _appState;
        /// <summary>
        /// Registered user. Its MobileNo decides whether the private feed is fetched at all, and
        /// its MobileNo and Key are sent with the update URL request.
        /// </summary>
        private RegUserInfo _userInfo;
        /// <summary>
        /// Count of posts stored during the current FetchAndProcessUpdates call. It is reset to 0
        /// at the start of that call, raised by ProcessEventKey for each post added, and decides
        /// whether an unread-count broadcast goes out.
        /// </summary>
        private int _addedNewMsgCount;

        /// <summary>
        /// Outcome codes of ProcessEventKey. The queue drain deletes the SyncUpdate row on
        /// WEB_SUCCESS and raises its retry count on WEB_GIVEUP. On WEB_UNREACHABLE_CAN_RETRY it
        /// stops the whole pass with failure code 2, so that row and all later rows wait for the
        /// next run.
        /// </summary>
        private const int WEB_SUCCESS = 0;
        private const int WEB_UNREACHABLE_CAN_RETRY = 1;
        private const int WEB_GIVEUP = 2;

        public InstMsgSyncService()
            : base(ServiceNames.InstMsgSyncService)
        {
        }


        protected override void OnHandleIntent(Intent intent)
        {
            base.OnHandleIntent(intent);

            // The cast needs the Android Application object to be the app's own Application
            // subclass. MainAppState carries the DAL, the user, the URLs and the shared web
            // request holder used everywhere below.
            var app = (PxtDroidCore.Application)Application;
            _appState = app.MainAppState;

            _instDal = (InstituteDal)_appState.InstDal;
            _userInfo = _appState.GetRegisteredUserInfo();

            // Other components can read this flag while the fetch below runs.
            _appState.IsMsgSyncCallInProgress = true;
            BroadcastCompletion("SYNC_PROCESSINITIATED", 1);

            if (_instDal == null) return;

            // An empty command means a plain sync request. The non-empty commands handled are
            // "RecMsg" and "ClrPrcMsg"; any other value only takes and releases the wake lock
            // before the completion broadcast.
            if (string.IsNullOrEmpty(ServiceCommand))
            {
                // Offline, nothing can be fetched. When the trigger was a connectivity change
                // event, the InternetChangeBCReceiver component is re-enabled without killing the
                // app so it can receive broadcasts again. The handler then reports completion and
                // stops.
                if (Global.GetInternetConnectionType() == ConnectionType.None)
                {
                    if (intent.GetStringExtra("EventType") == "INTERNETCONNECTIONCHANGED")
                    {
                        var cn = new ComponentName(Android.App.Application.Context, Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver)));
                        PackageManager.SetComponentEnabledSetting(cn, ComponentEnabledState.Enabled, ComponentEnableOption.DontKillApp);
                    }

                    _appState.IsMsgSyncCallInProgress = false;
                    BroadcastCompletion("SYNC_PROCESSNGCOMPLETED", 1);
                    return;
                }

                // The wake lock spans the web calls. Exceptions are swallowed so that
                // ReleaseWakeLock below is reached even when the sync throws.
                AcquireWakeLock();    // We are going to be making WEB API calls now
                try
                {
                    // The flag tells the fetch whether to send the batch-counter broadcast when
                    // events arrived but no new post was stored.
                    ProcessClientUpdatedMessage(intent.GetStringExtra("EventType") == "INTERNETCONNECTIONCHANGED");
                }
                catch (Exception)
                {
                }

                ReleaseWakeLock();
            }
            else
            {
                AcquireWakeLock();    // We are going to be making WEB API calls now
                try
                {
                    // "RecMsg" runs the same sync as the empty command. When offline, it
                    // re-enables the connectivity receiver whatever the event type and still falls
                    // through to the common completion broadcast.
                    if (ServiceCommand == "RecMsg")
                    {
                        if (Global.GetInternetConnectionType() != ConnectionType.None)
                        {
                            ProcessClientUpdatedMessage(intent.GetStringExtra("EventType") == "INTERNETCONNECTIONCHANGED");
                        }
                        else
                        {
                            var cn = new ComponentName(Android.App.Application.Context, Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver)));
                            PackageManager.SetComponentEnabledSetting(cn, ComponentEnabledState.Enabled, ComponentEnableOption.DontKillApp);
                        }
                    }
                    else if (ServiceCommand == "ClrPrcMsg")
                    {
                        // "msgs" is a comma-separated list of message ids. A missing extra throws
                        // here and is caught below, so no rows are touched.
                        var msgIds = intent.GetStringExtra("msgs").Split(',');
                        // Every id is first stored as a SyncUpdate row keyed id + "M". An id whose
                        // call below does not succeed therefore stays queued, and the next queue
                        // drain picks it up again.
                        foreach (var t in msgIds)
                        {
                            var si = new SyncUpdate { Key = t + "M" };
                            _instDal.SaveItem(si);
                        }

                        var clearedCount = 0;
                        foreach (var t in msgIds)
                        {
                            // Each id is sent as MobileNo&idM. ProcessEventKey splits on ';', so
                            // "<mobile>&17M" gives a single part and returns WEB_SUCCESS; the row
                            // is then deleted and counted. A WEB_UNREACHABLE_CAN_RETRY result
                            // leaves the row queued.
                            var result = ProcessEventKey(_userInfo.MobileNo + "&" + t + "M");
                            if (result != WEB_SUCCESS && result != WEB_GIVEUP)
                                continue;

                            clearedCount++;
                            _instDal.ExecuteScalerValue<int>("DELETE FROM SyncUpdate WHERE [Key]=?", t + "M");
                        }

                        // One success broadcast covers the whole batch, and it is sent only if at
                        // least one row was cleared.
                        if (clearedCount > 0)
                            BroadcastCompletion("MSGPROCSGSUCCESS", 1);
                    }
                }
                catch (Exception)
                {
                }
                ReleaseWakeLock();
            }

            // Drops the reference to the last web request, which the helpers below store in
            // WebRequestSyncService.WebReq while they run.
            _appState.WebRequestSyncService.WebReq = null;
            _appState.IsMsgSyncCallInProgress = false;
            BroadcastCompletion("SYNC_PROCESSNGCOMPLETED", 1);
        }

        /// <summary>
        /// Asks the API for the private and public update URLs and stores them in the SYS_SRC
        /// SyncState row. On any non-OK result both outputs stay empty and nothing is saved;
        /// FetchAndProcessUpdates reads two empty outputs as failure.
        /// </summary>
        private void GetUpdatesUrl(out string update, out string updatepublic)
        {
            update = "";
            updatepublic = "";

            var urlRequest = new GetUpdatesUrl(_appState.ApiUrl, _appState.AppInternalVersion, _appState.InstCode);
            urlRequest.In.mobileNo = _userInfo.MobileNo;
            urlRequest.In.key = _userInfo.Key;
            urlRequest.Execute(_appState.WebRequestSyncService.WebReq, true, 45);
            if (urlRequest.ResultCode != (int)HttpStatusCode.OK)
                return;

            if (_appState.InstDal != null)
            {
                // Key is set to SYS_SRC whatever GetItem returned, so the saved item carries that
                // row's key.
                var si = _appState.InstDal.GetItem<SyncState>("SYS_SRC");
                si.Key = "SYS_SRC";
                si.Source = urlRequest.Out.url;
                si.PublicSource = urlRequest.Out.publicurl;

                _appState.InstDal.SaveItem(si);
            }
            update = urlRequest.Out.url;
            updatepublic = urlRequest.Out.publicurl;
        }

        /// <summary>
        /// Runs one fetch pass. When it returns 1 (a feed answered 401 or 403, reported as "204"),
        /// it refetches the URLs and runs one more pass; a second 1 is neither retried nor
        /// broadcast as failure. Only code 2 sends SYNC_PROCESSFAILED. Returns true just for code
        /// 0, and the callers here ignore the result.
        /// </summary>
        private bool ProcessClientUpdatedMessage(bool calledByInternetEvent = false)
        {
            var result = FetchAndProcessUpdates(calledByInternetEvent);
            if (result == 1)
            {
                // The outputs are discarded because on success GetUpdatesUrl has already saved the
                // new URLs in SYS_SRC, where the next pass reads them.
                GetUpdatesUrl(out _, out _);
                result = FetchAndProcessUpdates(calledByInternetEvent);
            }

            if (result == 2)
                BroadcastCompletion("SYNC_PROCESSFAILED", 1);

            return result == 0;
        }

        /// <summary>
        /// One sync pass. Returns 0 when the queue drained with no retryable failure, and 1 when a
        /// feed answered "204". Returns 2 when URLs, a private base index, a feed body or a queued
        /// event could not be obtained. A 1 or 2 from a feed returns before the queue drain, so
        /// queued rows wait for a later pass.
        /// </summary>
        private int FetchAndProcessUpdates(bool calledByInternetEvent)
        {
            var hasEvents = false;
            _addedNewMsgCount = 0;
            var updatesReceived = false;
            var baseIndex = string.Empty;
            var publicBaseIndex = string.Empty;

            // SYS_SRC holds both feeds' URLs, their index tokens (where each feed listing starts),
            // and the last event key handled on each feed.
            var syncState = _instDal.GetItem<SyncState>("SYS_SRC");
            syncState.Key = "SYS_SRC";
            var url = syncState.Source;
            var urlPublic = syncState.PublicSource;

            // URLs are fetched when the public URL is missing, or when a registered user has no
            // private URL yet. The pass fails with 2 only if both come back empty.
            if (string.IsNullOrEmpty(urlPublic) || (!string.IsNullOrEmpty(_userInfo.MobileNo) && string.IsNullOrEmpty(url)))
            {
                GetUpdatesUrl(out url, out urlPublic);
                if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(urlPublic))
                    return 2;

                // These values sit on syncState in memory and reach the database with the next
                // SaveItem(syncState).
                syncState.Source = url;
                syncState.PublicSource = urlPublic;
            }

            // Both URLs gain a first query parameter so that "&idx=" can be appended below.
            url += "?getpub=0";
            urlPublic += "?getpub=0";

            var indexToken = syncState.IndexToken;
            // A registered user without a private index token gets one from GetBaseIndex. A non-OK
            // answer fails the pass. An empty token is not saved and leaves the private feed
            // skipped.
            if (string.IsNullOrEmpty(indexToken) && !string.IsNullOrEmpty(_userInfo.MobileNo))
            {
                var baseIndexRequest = new GetBaseIndex(_appState.ApiUrl, _appState.AppInternalVersion, _appState.InstCode);
                baseIndexRequest.Execute(_appState.WebRequestSyncService.WebReq, true, 45);
                if (baseIndexRequest.ResultCode != (int)HttpStatusCode.OK)
                    return 2;

                baseIndex = baseIndexRequest.Out.bi;
                if (!string.IsNullOrEmpty(baseIndex))
                {
                    // baseIndex remembers the token fetched in this pass. The batch loop compares
                    // against it and keeps a fresh token instead of moving it.
                    indexToken = baseIndex;
                    syncState.IndexToken = indexToken;
                    _instDal.SaveItem(syncState);
                }
            }

            // The public token is fetched the same way, with two differences: a non-OK answer only
            // skips the public feed, and an OK answer with an empty token fails the pass.
            var publicIndexToken = syncState.PublicIndexToken;
            if (string.IsNullOrEmpty(publicIndexToken))
            {
                var publicIndexRequest = new GetBaseIndex(_appState.ApiUrl, _appState.AppInternalVersion, _appState.InstCode);
                publicIndexRequest.Execute(_appState.WebRequestSyncService.WebReq, true, 45);
                if (publicIndexRequest.ResultCode == (int)HttpStatusCode.OK)
                {
                    publicBaseIndex = publicIndexRequest.Out.bi;
                    if (string.IsNullOrEmpty(publicBaseIndex))
                        return 2;

                    publicIndexToken = publicBaseIndex;
                    syncState.PublicIndexToken = publicIndexToken;
                    _instDal.SaveItem(syncState);
                }
            }

            // The private feed is read only when both a mobile number and a token exist; the query
            // ends as "&idx=<mobile>&<token>'".
            if (!string.IsNullOrEmpty(_userInfo.MobileNo) && !string.IsNullOrEmpty(indexToken))
            {
                url = url + "&idx=" + _userInfo.MobileNo + "&" + indexToken + "'";
                var privateJson = GetUpdates(url, _appState.WebRequestSyncService);
                // A null or empty body means the request failed. "204" is GetUpdates' marker for a
                // 401 or 403 answer and makes the caller refresh the URLs.
                if (string.IsNullOrEmpty(privateJson))
                    return 2;

                if (privateJson == "204")
                    return 1;

                try
                {
                    // The body must be an object whose "evt" array holds items with a string
                    // "key". Any parse or shape error jumps to the empty catch and leaves
                    // updatesReceived false, so the final cleanup is skipped; keys already queued
                    // stay queued.
                    var items = JsonValue.Parse(privateJson).Get("evt").AsArray();
                    var count = items.Count;
                    hasEvents = true;

                    for (var j = 0; j < count; j++)
                    {
                        // Private keys carry a prefix ending at the first '&', which is cut off.
                        // Keys with no '&' are skipped.
                        var eventKey = items[j].Get("key").AsString();
                        var separatorIndex = eventKey.IndexOf("&");
                        if (separatorIndex == -1 || eventKey.Length <= separatorIndex)
                            continue;

                        eventKey = eventKey.Substring(separatorIndex + 1);
                        // The last key handled in the previous pass is skipped, so a listing that
                        // starts at an overlapping point does not queue it again.
                        if (eventKey == syncState.LastSyncToken)
                            continue;

                        // SynchronizedUpdates is the set of keys ever seen, and an ID of 0 means
                        // the key is not stored. A new key is both queued in SyncUpdate and
                        // recorded as seen. A seen key is not queued again by this loop, even
                        // after its SyncUpdate row is deleted.
                        var recordStatus = _instDal.GetItem<SynchronizedUpdates>(eventKey);
                        if (recordStatus.ID == 0)
                        {
                            var si = new SyncUpdate
                            {
                                Key = eventKey
                            };
                            _instDal.SaveItem(si);

                            recordStatus.Key = eventKey;
                            _instDal.SaveItem(recordStatus);
                        }

                        // Only the last item of the batch moves the sync tokens forward.
                        if (j != count - 1)
                            continue;

                        syncState.LastSyncToken = eventKey;
                        // A token that came from the server in this pass is kept. Otherwise the
                        // key's first ';' part must start with a yyyyMMddHHmm stamp, and the token
                        // becomes that stamp minus one day in the same format. The next listing
                        // thus starts 24 hours before the newest event, and LastSyncToken and the
                        // seen set filter the overlap. Keys without such a stamp leave the token
                        // unchanged.
                        if (indexToken != baseIndex)
                        {
                            var keyParts = eventKey.Split(';');
                            if (keyParts.Length > 1 && keyParts[0].Length >= 12 && DateTime.TryParseExact(keyParts[0].Substring(0, 12), "yyyyMMddHHmm", null, DateTimeStyles.None, out var stamp))
                            {
                                stamp = stamp.Subtract(TimeSpan.FromDays(1));
                                syncState.IndexToken = stamp.ToString("yyyyMMddHHmm");
                            }
                        }

                        _instDal.SaveItem(syncState);
                        _instDal.Execute("UPDATE SyncState SET IndexToken=? WHERE [Key]='SYS_SRC'", syncState.IndexToken);
                    }

                    updatesReceived = true;
                }
                catch (Exception)
                {
                }
            }

            // The public feed is read whenever a public token exists, for registered and
            // unregistered users alike. It follows the private pass, except that keys are used
            // whole, rows are flagged IsPublic, and its tokens live in the Public* fields.
            if (!string.IsNullOrEmpty(publicIndexToken))
            {
                urlPublic = urlPublic + "&idx=" + publicIndexToken + "'";
                var publicJson = GetUpdates(urlPublic, _appState.WebRequestSyncService);
                if (string.IsNullOrEmpty(publicJson))
                    return 2;

                if (publicJson == "204")
                    return 1;

                try
                {
                    var items = JsonValue.Parse(publicJson).Get("evt").AsArray();
                    var count = items.Count;
                    hasEvents = true;

                    for (var j = 0; j < count; j++)
                    {
                        var eventKey = items[j].Get("key").AsString();
                        if (eventKey == syncState.PublicLastSyncToken)
                            continue;

                        var recordStatus = _instDal.GetItem<SynchronizedUpdates>(eventKey);
                        if (recordStatus.ID == 0)
                        {
                            var si = new SyncUpdate
                            {
                                Key = eventKey,
                                IsPublic = true
                            };
                            _instDal.SaveItem(si);

                            recordStatus.Key = eventKey;
                            recordStatus.IsPublic = true;
                            _instDal.SaveItem(recordStatus);
                        }

                        if (j != count - 1)
                            continue;

                        syncState.PublicLastSyncToken = eventKey;
                        // Applies the same one-day step back as the private feed to
                        // PublicIndexToken, unless that token was fetched in this pass.
                        if (publicIndexToken != publicBaseIndex)
                        {
                            var keyParts = eventKey.Split(';');
                            if (keyParts.Length > 1 && keyParts[0].Length >= 12 && DateTime.TryParseExact(keyParts[0].Substring(0, 12), "yyyyMMddHHmm", null, DateTimeStyles.None, out var stamp))
                            {
                                stamp = stamp.Subtract(TimeSpan.FromDays(1));
                                syncState.PublicIndexToken = stamp.ToString("yyyyMMddHHmm");
                            }
                        }

                        _instDal.SaveItem(syncState);
                        _instDal.Execute("UPDATE SyncState SET PublicIndexToken=? WHERE [Key]='SYS_SRC'", syncState.PublicIndexToken);
                    }

                    updatesReceived = true;
                }
                catch (Exception)
                {
                }
            }

            // Drains the whole queue in the order the query returns it, including rows left from
            // earlier runs and rows added by ClrPrcMsg.
            foreach (var syncUpdate in _instDal.QueryRecords<SyncUpdate>("SELECT * FROM SyncUpdate"))
            {
                var result = ProcessEventKey(syncUpdate.Key);
                if (result == WEB_SUCCESS)
                {
                    _instDal.ExecuteScalerValue<int>("DELETE FROM SyncUpdate WHERE [Key]=?", syncUpdate.Key);
                    continue;
                }

                // WEB_GIVEUP keeps the row, so it is tried again on later passes until
                // IncrementRetryCount or the cleanup below removes it.
                if (result == WEB_GIVEUP)
                {
                    IncrementRetryCount(syncUpdate.Key);
                    continue;
                }

                // WEB_UNREACHABLE_CAN_RETRY ends the pass at once, with no broadcasts, no cleanup
                // and no ResetSyncPending; the remaining rows wait.
                return 2;
            }

            // New posts trigger an unread-count broadcast. Without new posts, a pass started by a
            // connectivity change that parsed a feed sends the JSON batch counter intent instead.
            if (_addedNewMsgCount > 0)
            {
                BroadcastUnreadMessageCount();
                _addedNewMsgCount = 0;
            }
            else if (calledByInternetEvent && hasEvents)
            {
                var jsonBatchCounter = new Intent("com.ObtaVik_TallaLor.JSON_BATCH_COUNTER");
                jsonBatchCounter.PutExtra("EventCount", 200);
                BroadcastCompletion(jsonBatchCounter, 1);
            }

            if (updatesReceived)
            {
                // Runs only after at least one feed body was parsed. It drops queue rows whose
                // retries reached 25 and trims the seen set to its 5000 highest IDs. A key trimmed
                // out can be queued again if a later listing returns it.
                _instDal.ExecuteScalerValue<int>("DELETE FROM SyncUpdate WHERE RetryCount >= 25");
                _instDal.ExecuteScalerValue<int>("DELETE FROM SynchronizedUpdates WHERE ID NOT IN (SELECT ID FROM SynchronizedUpdates ORDER BY ID DESC LIMIT 5000)");
            }

            // Reached only when the pass returns 0.
            Global.ResetSyncPending();
            return 0;
        }

        /// <summary>
        /// Sends nothing when the unread count is 0 or below. Otherwise the UNREADMSGCOUNT command
        /// carries the count inside its message text.
        /// </summary>
        private void BroadcastUnreadMessageCount()
        {
            var unreadMessageCount = Global.GetUnreadMessageCount();
            if (unreadMessageCount <= 0)
            {
                return;
            }
            var request = new Intent("MSGIUNREADMSGCOUNT");
            request.PutExtra("GNMESSAGE", $"Updating unread message count label to {unreadMessageCount}");
            request.PutExtra("COMMAND", "UNREADMSGCOUNT");
            BroadcastCompletion(request, 3);
        }

        /// <summary>
        /// Handles one queued key of the form "&lt;id&gt;;&lt;command&gt;[;...]". A null, empty or
        /// ';'-free key counts as done. Commands other than DEL, MESSAGE and S-RID return
        /// WEB_SUCCESS, so their rows are dropped.
        /// </summary>
        private int ProcessEventKey(string eventKey)
        {
            if (string.IsNullOrEmpty(eventKey))
                return WEB_SUCCESS;

            var keys = eventKey.Split(';');

            if (keys.Length < 2)
                return WEB_SUCCESS;

            // This default is what S-RID returns; the MESSAGE branch changes it to WEB_SUCCESS
            // before its download.
            var ret = WEB_GIVEUP;

            var command = keys[1];
            // DEL removes the stored post whose key is the id, and an absent post counts as
            // already done. After deleting, the event counts as done only if some SyncUpdate row
            // contains "M&" or equals the bare id. With no such row it returns WEB_GIVEUP, so the
            // row is kept and its retry count raised.
            if (command == "DEL")
            {
                if (_instDal.GetItem<Post>(keys[0]).ID == 0)
                    return WEB_SUCCESS;

                _instDal.ExecuteScalerValue<int>("DELETE FROM Post WHERE Key=?", keys[0]);
                var pendingCount = _instDal.ExecuteScalerValue<int>("SELECT COUNT(1) FROM SyncUpdate WHERE [Key] LIKE '%M&%' OR [Key]=?", keys[0]);
                if (pendingCount < 1)
                    return WEB_GIVEUP;

                return WEB_SUCCESS;
            }

            if (command == "MESSAGE")
            {
                // A post that is already stored ends the event without downloading.
                if (_instDal.GetItem<Post>(keys[0]).ID != 0)
                    return WEB_SUCCESS;

                // The event body is read from StorageUrl + MessageStorageId + "/msg/" + id.
                var bufferMsgUrl = _appState.StorageUrl + _appState.MessageStorageId + "/msg/" + keys[0];

                ret = WEB_SUCCESS;

                if (string.IsNullOrEmpty(bufferMsgUrl))
                    return ret;

                var strEvt = string.Empty;
                // DownloadString reports 404 as NotFound and every other failure as Conflict. A
                // 404 therefore drops the event, while any failure becomes
                // WEB_UNREACHABLE_CAN_RETRY and stops the queue drain.
                var resultCode = DownloadString(bufferMsgUrl, ref strEvt, _appState.WebRequestSyncService);
                if (resultCode == HttpStatusCode.NotFound)
                    return WEB_SUCCESS;

                if (resultCode != HttpStatusCode.OK)
                    return WEB_UNREACHABLE_CAN_RETRY;

                if (string.IsNullOrEmpty(strEvt))
                    return WEB_SUCCESS;

                // A body that is not valid JSON, or a bad "ti" or base64 text, throws out of this
                // method. The drain loop in FetchAndProcessUpdates has no catch, so the exception
                // reaches the handler's empty catch and the row stays queued.
                var obj = JsonValue.Parse(strEvt);
                var type = obj.Get("type").AsString();
                // Type "M" is a text post: Type 1, incoming Direction 1, State -2, no rating. Text
                // is base64-decoded as UTF-8 when "txte" is "base64", taken as is when "txte" is
                // empty, and left unset for any other encoding. Visibility defaults to 1 when "vs"
                // holds no integer.
                if (type == "M")
                {
                    var post = new Post
                    {
                        Type = 1,
                        Direction = 1
                    };
                    post.Version = obj.Get("vrsn").AsString();
                    post.Key = obj.Get("key").AsString();
                    var dt = DateTime.Parse(obj.Get("ti").AsString());
                    // "ti" is parsed with the device culture and stored in UTC; ReceivedAt is the
                    // arrival time, also in UTC.
                    post.PostedAt = dt.ToUniversalTime();
                    post.ReceivedAt = DateTime.UtcNow;
                    post.IsRatingEnabled = false;
                    post.TxtEncoding = obj.Get("txte").AsString();
                    if (post.TxtEncoding == "base64")
                        post.Txt = Encoding.UTF8.GetString(Convert.FromBase64String(obj.Get("txt").AsString()));
                    else if (string.IsNullOrEmpty(post.TxtEncoding))
                        post.Txt = obj.Get("txt").AsString();

                    post.State = -2;
                    post.PostedByUser = obj.Get("pusr").AsString();
                    post.PostedBy = obj.Get("posr").AsString();
                    post.Visibility = obj.Get("vs").AsInteger() ?? 1;

                    // A failed save returns WEB_GIVEUP, so the event is retried on later passes.
                    if (!AddPost(post, _instDal))
                        return WEB_GIVEUP;

                    _addedNewMsgCount++;
                    BroadcastCompletion("MSGPROCSGSUCCESS", 1);
                    return WEB_SUCCESS;
                }

                // "F" is a file post (Type 2) and "RATING" a rating post (Type 3). Both start at
                // State -6 and need a resource name, because the file is kept under
                // MessageFilesPath.
                if (type == "F" || type == "RATING")
                {
                    var isRating = type == "RATING";
                    var post = new Post
                    {
                        Type = isRating ? 3 : 2,
                        Direction = 1,
                        State = -6
                    };
                    post.Version = obj.Get("vrsn").AsString();
                    post.Key = obj.Get("key").AsString();
                    var dt = DateTime.Parse(obj.Get("ti").AsString());
                    post.PostedAt = dt.ToUniversalTime();
                    post.ReceivedAt = DateTime.UtcNow;
                    post.IsRatingEnabled = isRating;
                    post.TxtEncoding = obj.Get("txte").AsString();
                    if (post.TxtEncoding == "base64")
                        post.Txt = Encoding.UTF8.GetString(Convert.FromBase64String(obj.Get("txt").AsString()));
                    else if (string.IsNullOrEmpty(post.TxtEncoding))
                        post.Txt = obj.Get("txt").AsString();

                    post.ResId = obj.Get("res").AsString();
                    post.ResName = obj.Get("resn").AsString();
                    post.FileSizeText = obj.Get("szt").AsString();
                    post.Visibility = obj.Get("vs").AsInteger() ?? 1;
                    // The event is dropped as done (ret is WEB_SUCCESS here) when the name is
                    // empty, or when Path.GetFileName leaves nothing, "." or "..". Because only
                    // the bare file name is used, the combined path stays inside MessageFilesPath.
                    if (string.IsNullOrEmpty(post.ResName))
                        return ret;

                    var resName = Path.GetFileName(post.ResName);
                    if (string.IsNullOrEmpty(resName) || resName == "." || resName == "..")
                        return ret;

                    var localFilePath = Path.Combine(_appState.MessageFilesPath, resName);

                    // GetUniqueFilePath may change localFilePath through ref, and a false result
                    // drops the event as done. Only the final file name is stored on the post.
                    if (!FileUtils.GetUniqueFilePath(ref localFilePath))
                        return ret;

                    post.LocalImageFileName = Path.GetFileName(localFilePath);
                    post.FileExtension = FileUtils.GetFileExtension(localFilePath);
                    post.PostedByUser = obj.Get("pusr").AsString();
                    post.PostedBy = obj.Get("posr").AsString();
                    if (isRating && post.FileExtension.ToLower() == ".amr")
                    {
                        post.AudioDurationInMs = -1;
                    }

                    if (!AddPost(post, _instDal))
                        return WEB_GIVEUP;

                    _addedNewMsgCount++;
                    // The NotificationPriority preference (default 1) decides whether the file
                    // download starts now: 1 on any connection, 2 on WiFi only, 3 on mobile data
                    // only, 4 never. Other values never start it.
                    var priority = PlatformUtils.GetIntPreference("IMSPrefName", "NotificationPriority", 1);
                    if (priority != 4)
                    {
                        var networkType = Global.GetInternetConnectionType();
                        if (networkType != ConnectionType.None && (priority == 1 || (priority == 2 && networkType == ConnectionType.WiFi) || (priority == 3 && networkType == ConnectionType.Mobile)))
                        {
                            // FileSyncService is started with the post key and with extras whose
                            // names and value come from StringDecoder; the download itself runs
                            // there, not in this method.
                            var intent = new Intent(this, typeof(FileSyncService));
                            intent.PutExtra(global::Resources.StringDecoder.DecodeString(3498), global::Resources.StringDecoder.DecodeString(3652));
                            intent.PutExtra(global::Resources.StringDecoder.DecodeString(3636), post.Key);
                            StartService(intent);
                        }
                    }

                    BroadcastCompletion("MSGPROCSGSUCCESS", 1);
                    return WEB_SUCCESS;
                }

                return ret;
            }

            // S-RID relays a server command to the UI: part 2 becomes GNMESSAGE and an optional
            // part 3 becomes COMMAND. With fewer than 3 parts the event is dropped as done. It
            // returns WEB_GIVEUP, so the row stays queued and is broadcast again on later passes
            // until it is deleted.
            if (command == "S-RID")
            {
                if (keys.Length < 3)
                    return WEB_SUCCESS;

                var request = new Intent("MSGISERVERCOMMAND");
                request.PutExtra("GNMESSAGE", keys[2]);
                if (keys.Length >= 4)
                {
                    request.PutExtra("COMMAND", keys[3]);
                }
                BroadcastCompletion(request, 4);
                return ret;
            }

            return WEB_SUCCESS;
        }

        /// <summary>
        /// Progress callback for DownloadFile. It needs the instance DAL and app state, so it works
        /// only after OnHandleIntent has set them. The percentage is stored in the post's State and
        /// pushed to the app state, with 100 or more stored as 99.
        /// </summary>
        public void DownloadProgressMessageHandler(string postId, int percentageCompleted)
        {
            if (percentageCompleted >= 100)
                percentageCompleted = 99;

            var postItem = _instDal.GetItem<Post>(postId);
            postItem.State = percentageCompleted;
            _instDal.SaveItem(postItem);

            _appState.UpdatePostProgress(postId, percentageCompleted);
        }

        private void IncrementRetryCount(string evtKey)
        {
            // A missing row (ID 0) is ignored. Each call raises the count by one up to 25, and a
            // call that finds 25 deletes the row. A key thus gets at most 26 WEB_GIVEUP results,
            // fewer if the RetryCount cleanup in FetchAndProcessUpdates runs first.
            var item = _instDal.GetItem<SyncUpdate>(evtKey);
            if (item.ID == 0)
                return;

            if (item.RetryCount < 25)
            {
                item.RetryCount++;
                _instDal.SaveItem(item);
            }
            else
            {
                _instDal.ExecuteScalerValue<int>("DELETE FROM SyncUpdate WHERE [Key]=?", evtKey);
            }
        }

        /// <summary>
        /// GETs a JSON listing and returns its body. Returns "204" when the server answers 401 or
        /// 403, and null for any other failure, including a bad URL. With resetConnectionOnError
        /// set, a failure with no response, or with a status other than 404 or 500, closes the
        /// host's connection group and retries once. The recursive call passes the flag as false,
        /// so it cannot loop.
        /// </summary>
        public static string GetUpdates(string url, ControlledWebRequest cwr, bool resetConnectionOnError = false)
        {
            Uri uri = null;
            var host = string.Empty;
            try
            {
                uri = new Uri(url);
                host = uri.Host;

                // The request is published through cwr.WebReq while it runs so its holder can
                // reach it; OnHandleIntent clears that reference at the end.
                var req = (HttpWebRequest)WebRequest.Create(url);

                if (cwr != null)
                {
                    cwr.WebReq = req;
                }

                if (req != null)
                {
                    // Naming the connection group after the host lets the error path close just
                    // that host's pooled connections.
                    req.ConnectionGroupName = host;
                    // A date long past, so neither a cache nor the server answers 304 Not Modified
                    // in place of the list.
                    req.IfModifiedSince = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc); //i.e. Thu, 01 Jan 1970 00:00:00 GMT
                    req.Accept = "application/json";
                    req.Headers.Add("Accept-Encoding", "gzip, deflate");
                    req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    req.Headers.Add("Content-Encoding", "gzip, deflate");
                    req.KeepAlive = true;

                    req.Proxy = null;
                    req.ReadWriteTimeout = 60000; //milliseconds
                    req.Timeout = 60000; //milliseconds
                    // The limit is set on the host's ServicePoint, so it covers every request
                    // sharing that ServicePoint, not only this one.
                    req.ServicePoint.ConnectionLimit = 5;
                    using (var webResponse = req.GetResponse())
                    {
                        // A missing stream falls through to the null return at the method end.
                        using (var s = webResponse?.GetResponseStream())
                        {
                            if (s != null)
                            {
                                using (var sr = new StreamReader(s))
                                {
                                    return sr.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException we)
            {
                if (we.Response != null)
                {
                    using var httpResponse = we.Response as HttpWebResponse;
                    if (httpResponse.StatusCode == HttpStatusCode.Forbidden || httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return "204";
                    }

                    if (resetConnectionOnError && httpResponse.StatusCode != HttpStatusCode.NotFound && httpResponse.StatusCode != HttpStatusCode.InternalServerError)
                    {
                        try
                        {
                            var sp = ServicePointManager.FindServicePoint(uri);
                            sp?.CloseConnectionGroup(host); //If we don't do this we might get no connection error
                        }
                        catch (Exception)
                        {
                        }

                        return GetUpdates(url, cwr);
                    }
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        var sp = ServicePointManager.FindServicePoint(uri);
                        sp?.CloseConnectionGroup(host); //If we don't do this we might get no connection error
                    }
                    catch (Exception)
                    {
                    }

                    return GetUpdates(url, cwr);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Downloads a text body into content and returns the HTTP status; on failure content is
        /// left as passed in. Unlike GetUpdates it gives 401 and 403 no special answer. When
        /// deciding to reset and retry once, it skips 401 and 403 as well as 404 and 500.
        /// </summary>
        public static HttpStatusCode DownloadString(string url, ref string content, ControlledWebRequest cwr, bool resetConnectionOnError = false)
        {
            // Conflict stands for any failure other than a 404, so callers see one retry-worthy
            // value for timeouts, name lookup errors and other statuses.
            var httpStatus = HttpStatusCode.Conflict; //First priority is to see the response, otherwise keep this default value same for both request functions...retry
            Uri uri = null;
            var host = string.Empty;
            try
            {
                uri = new Uri(url);
                host = uri.Host;

                var req = (HttpWebRequest)WebRequest.Create(url);

                if (cwr != null)
                {
                    cwr.WebReq = req;
                }

                if (req != null)
                {
                    req.ConnectionGroupName = host;
                    req.Headers.Add("Accept-Encoding", "gzip, deflate");
                    req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    req.Headers.Add("Content-Encoding", "gzip, deflate");
                    req.KeepAlive = true;

                    req.Proxy = null;
                    req.ReadWriteTimeout = 60000; //milliseconds
                    req.Timeout = 60000; //milliseconds
                    req.ServicePoint.ConnectionLimit = 5;
                    using (var webResponse = req.GetResponse())
                    {
                        using (var s = webResponse?.GetResponseStream())
                        {
                            if (s != null)
                            {
                                using (var sr = new StreamReader(s))
                                {
                                    content = sr.ReadToEnd();
                                    // Only statuses that GetResponse does not throw on get here,
                                    // so this is a success status such as 200.
                                    httpStatus = ((HttpWebResponse)webResponse).StatusCode;
                                    return httpStatus;
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException we)
            {
                if (we.Response != null)
                {
                    using var httpResponse = we.Response as HttpWebResponse;
                    if (resetConnectionOnError && httpResponse.StatusCode != HttpStatusCode.NotFound && httpResponse.StatusCode != HttpStatusCode.Unauthorized && httpResponse.StatusCode != HttpStatusCode.InternalServerError && httpResponse.StatusCode != HttpStatusCode.Forbidden)
                    {
                        try
                        {
                            var sp = ServicePointManager.FindServicePoint(uri);
                            sp?.CloseConnectionGroup(host); //If we don't do this we might get no connection error
                        }
                        catch (Exception)
                        {
                        }

                        return DownloadString(url, ref content, cwr);
                    }

                    if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        httpStatus = HttpStatusCode.NotFound;
                    }
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        var sp = ServicePointManager.FindServicePoint(uri);
                        sp?.CloseConnectionGroup(host); //If we don't do this we might get no connection error
                    }
                    catch (Exception)
                    {
                    }

                    return DownloadString(url, ref content, cwr);
                }
            }
            catch (Exception)
            {
            }

            return httpStatus;
        }

        /// <summary>
        /// Streams url into filePath through filePath + ".tmp", reporting progress and optionally
        /// checking a checksum. It returns the response status on completion, NotFound for a 404,
        /// and Conflict for a length mismatch or any other failure. When fileChksm is set and
        /// differs from FileSyncService.GetFileChecksum of the download, it returns
        /// RequestedRangeNotSatisfiable.
        /// </summary>
        public static HttpStatusCode DownloadFile(string url, string filePath, string postId, OnPostDownloadProgress progressHandler, ControlledWebRequest cwr, bool resetConnectionOnError = false, string fileChksm = "")
        {
            var httpStatus = HttpStatusCode.Conflict; //First priority is to see the response, otherwise keep this default value same for both request functions...retry

            // The target folder is created on demand and marked to stay out of the gallery; an
            // existing folder is left as is.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                FileUtils.PreventFolderFromAppearingInGallery(Path.GetDirectoryName(filePath));
            }

            Uri uri = null;
            var host = string.Empty;
            // Writing to a side file keeps a partial or rejected download from replacing an
            // existing file at filePath.
            var tmpPath = filePath + ".tmp";
            try
            {
                uri = new Uri(url);
                host = uri.Host;

                var req = (HttpWebRequest)WebRequest.Create(url);

                if (cwr != null)
                {
                    cwr.WebReq = req;
                }

                if (req != null)
                {
                    req.ConnectionGroupName = host;
                    req.Headers.Add("Accept-Encoding", "gzip, deflate");
                    req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    req.Headers.Add("Content-Encoding", "gzip, deflate");
                    req.KeepAlive = true;

                    req.Proxy = null;
                    req.ReadWriteTimeout = 60000; //milliseconds
                    req.Timeout = 60000; //milliseconds
                    req.ServicePoint.ConnectionLimit = 5;
                    using (var webResponse = req.GetResponse())
                    {
                        if (webResponse != null)
                        {
                            var contentLength = webResponse.ContentLength;
                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                // Each read may wait 20 s for data, a shorter limit than the 60 s
                                // request timeouts.
                                if (responseStream.CanTimeout)
                                    responseStream.ReadTimeout = 20000;
                                using (var fs = File.Create(tmpPath))
                                {
                                    var buffer = new byte[4096];
                                    var totalBytesRead = 0;
                                    var numBytesRead = 0;

                                    // Starting the clock 5 s in the past makes the first chunk
                                    // report at once. Later reports come at most once per second,
                                    // and only when the length is known.
                                    var beforeUpdateTimeInstance = DateTime.Now.AddSeconds(-5);
                                    do
                                    {
                                        // A read returning 0 marks the end, and its empty write
                                        // changes nothing.
                                        numBytesRead = responseStream.Read(buffer, 0, buffer.Length);
                                        fs.Write(buffer, 0, numBytesRead);
                                        totalBytesRead += numBytesRead;

                                        if (progressHandler != null && contentLength > 0)
                                        {
                                            var currentTimeInstance = DateTime.Now;
                                            var timeDiff = currentTimeInstance.Subtract(beforeUpdateTimeInstance);
                                            if (timeDiff.TotalSeconds >= 1)
                                            {
                                                // 100L makes the product a long, so large files do
                                                // not overflow int. With a length of 2,000,000 and
                                                // 500,000 bytes read, 100 * 500,000 / 2,000,000
                                                // gives 25.
                                                var percentageCompleted = (int)(100L * totalBytesRead / contentLength);
                                                progressHandler(postId, percentageCompleted);

                                                beforeUpdateTimeInstance = currentTimeInstance;
                                            }
                                        }
                                    } while (numBytesRead > 0);

                                    fs.Flush();
                                    fs.Close();

                                    // A body shorter or longer than the advertised length is
                                    // discarded as Conflict. Without a length (-1) nothing is compared.
                                    if (contentLength >= 0 && totalBytesRead != contentLength)
                                    {
                                        File.Delete(tmpPath);
                                        return HttpStatusCode.Conflict;
                                    }
                                }

                                if (string.IsNullOrEmpty(fileChksm) == false)
                                {
                                    var calcChecksum = FileSyncService.GetFileChecksum(tmpPath);
                                    if (calcChecksum != fileChksm)
                                    {
                                        File.Delete(tmpPath);
                                        return HttpStatusCode.RequestedRangeNotSatisfiable;
                                    }
                                }

                                // Any older file at filePath is removed first because File.Move
                                // does not overwrite.
                                if (File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                }

                                File.Move(tmpPath, filePath);
                            }
                        }

                        // A completed response with a status other than OK still moves the body
                        // into place, then deletes it here and returns that status.
                        if (((HttpWebResponse)webResponse).StatusCode != HttpStatusCode.OK)
                        {
                            File.Delete(filePath);
                        }

                        return ((HttpWebResponse)webResponse).StatusCode;
                    }
                }
            }
            catch (WebException we)
            {
                File.Delete(filePath);

                if (we.Response != null)
                {
                    using var httpResponse = we.Response as HttpWebResponse;
                    if (resetConnectionOnError && httpResponse.StatusCode != HttpStatusCode.NotFound && httpResponse.StatusCode != HttpStatusCode.Unauthorized && httpResponse.StatusCode != HttpStatusCode.InternalServerError && httpResponse.StatusCode != HttpStatusCode.Forbidden)
                    {
                        try
                        {
                            var sp = ServicePointManager.FindServicePoint(uri);
                            sp?.CloseConnectionGroup(host); //If we don't do this we might get no connection error
                        }
                        catch (Exception)
                        {
                        }

                        return DownloadFile(url, filePath, postId, progressHandler, cwr, false, fileChksm);
                    }

                    if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        httpStatus = HttpStatusCode.NotFound;
                    }
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        var sp = ServicePointManager.FindServicePoint(uri);
                        sp?.CloseConnectionGroup(host); //If we don't do this we might get no connection error
                    }
                    catch (Exception)
                    {
                    }

                    return DownloadFile(url, filePath, postId, progressHandler, cwr, false, fileChksm);
                }
            }
            catch (Exception)
            {
                File.Delete(filePath);
            }

            return httpStatus;
        }

        /// <summary>
        /// Saves a post and keeps the global unread counter in step. A SaveItem result of 0 is
        /// failure. A result of 1 raises the counter for a post not yet read. Any other result
        /// counts as saved without touching the counter.
        /// </summary>
        public static bool AddPost(Post post, InstituteDal dal)
        {
            var result = dal.SaveItem(post);
            if (result == 0)
            {
                return false;
            }

            if (result == 1 && !post.IsRead)
            {
                Global.IncrementUnreadMessageCount();
            }

            return true;
        }
    }
}
