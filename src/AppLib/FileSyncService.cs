/*
 * Runs downloads of post attachments one at a time on a single worker thread, fed by commands that
 * arrive through OnStartCommand. AddTask and CancelTask update an in-memory queue of post ids
 * under Locker, persist the post's state through the DAL, and report it through
 * DownloadProgressMessageHandler. ThreadFunction downloads the post named by TaskIdInProcess, then
 * calls RemoveTask, which drops the head of the queue and either moves TaskIdInProcess to the next
 * id or exits the service once the queue is empty. OnCreate must run before any command, because
 * it creates the lock and the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Security.Cryptography;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;

using PxtDroidCore;

using Resources;


namespace AppLib
{
    [Service]
    public class FileSyncService : BaseStarterService
    {
        private InstituteDal m_Dal;
        private ApplicationState m_MainAppState;
        private List<String> m_TasksInQueue;   // stores post Id of the downloading tasks
        /// <summary>
        /// Guards m_TasksInQueue, TaskIdInProcess and IsCurrentPostInterrupted; it is null until
        /// OnCreate runs.
        /// </summary>
        public Object Locker;
        /// <summary>
        /// Id at the head of the queue that the worker thread is processing; it is set only while
        /// Locker is held.
        /// </summary>
        public String TaskIdInProcess;
        /// <summary>
        /// Set by CancelTask when the head post is cancelled during its download, so a second
        /// cancel does not abort the request again; it is reset whenever a new head is taken.
        /// </summary>
        public bool IsCurrentPostInterrupted;

        /// <summary>
        /// Service's overridden exit function.
        /// </summary>
        public override void ExitService()
        {
            base.ExitService();

            // Clearing the shared request after the base exit leaves CancelTask with no request to
            // abort once the service has stopped.
            this.m_MainAppState.WebRequestFileSync.WebReq = null;
        }


        /// <summary>
        /// Adds the task.
        /// </summary>
        /// <param name="postId">Post identifier.</param>
        /// <param name="startId">Start identifier.</param>
        public void AddTask(String postId, int startId)
        {
            lock (this.Locker)
            {
                // Add the post to the queue, unless if it is already in the queue

                var taskSlot = -1;
                // Linear scan by exact string equality, so a post that is already queued is not
                // added a second time and its state is left unchanged.
                for (var i = 0; i < this.m_TasksInQueue.Count; i++)
                {
                    if (this.m_TasksInQueue[i] == postId)
                    {
                        taskSlot = i;
                        break;
                    }
                }

                if (taskSlot == -1)
                {
                    this.m_TasksInQueue.Add(postId);

                    // A newly queued post is saved with state -5 and the same value is passed to
                    // the progress handler, which forwards negative values unchanged.
                    var targetPost = this.m_Dal.GetItem<Post>(postId);
                    targetPost.State = -5;
                    this.m_Dal.SaveItem<Post>(targetPost);
                    this.DownloadProgressMessageHandler(targetPost.Key, -5);

                    // A DownloadQueue record keyed by the post id is stored next to the in-memory
                    // list.
                    var dq = new DownloadQueue();
                    dq.Key = postId;
                    this.m_Dal.SaveItem<DownloadQueue>(dq);

                    // A worker is started only when none exists, and the lock is held while this
                    // happens; a running worker reaches later entries through RemoveTask.
                    if (this.ServiceThread == null)
                    {
                        this.AcquireWakeLock();

                        // When a worker is first started, the post just added is the only entry in
                        // the queue, so index 0 is that post.
                        this.TaskIdInProcess = this.m_TasksInQueue[0];

                        this.IsCurrentPostInterrupted = false;

                        this.ServiceThread = new Thread(this.ThreadFunction);
                        this.ServiceThread.Start();
                    }
                }

                // Recorded for every call, including duplicates.
                this.LatestStartId = startId;
            }
        }


        /// <summary>
        /// Removes the task.
        /// </summary>
        /// <returns>The task.</returns>
        public bool RemoveTask()
        {
            var ret = true;

            lock (this.Locker)
            {
                if (this.m_TasksInQueue.Count > 0)
                {
                    var postId = this.m_TasksInQueue[0];
                    this.m_TasksInQueue.RemoveAt(0);

                    // Runs a stored statement with the id of the post that was just taken off the
                    // queue.
                    this.m_Dal.ExecuteScalerValue<int>(StringDecoder.DecodeString(3554), postId);
                }

                // An empty queue exits the service and returns false, which ends the loop in
                // ThreadFunction; the worker thread therefore stops while Locker is held, so no
                // AddTask can slip in between.
                if (this.m_TasksInQueue.Count == 0)
                {
                    ret = false;
                    this.ExitService();
                }
                else
                {
                    // Hands the next queued id to the worker thread for its next iteration.
                    this.TaskIdInProcess = this.m_TasksInQueue[0];

                    this.IsCurrentPostInterrupted = false;
                }
            }

            return ret;
        }


        /// <summary>
        /// Cancels the task.
        /// </summary>
        /// <param name="postId">Post identifier.</param>
        /// <param name="startId">Start identifier.</param>
        public void CancelTask(String postId, int startId)
        {
            lock (this.Locker)
            {
                var taskSlot = -1;
                for (var i = 0; i < this.m_TasksInQueue.Count; i++)
                {
                    if (this.m_TasksInQueue[i] == postId)
                    {
                        taskSlot = i;
                        break;
                    }
                }

                // The post is not queued, so only its stored state is set to -1 and reported.
                if (taskSlot <= -1)
                {
                    // Not found
                    var targetPost = this.m_Dal.GetItem<Post>(postId);

                    targetPost.State = -1;
                    this.m_Dal.SaveItem<Post>(targetPost);
                    this.DownloadProgressMessageHandler(targetPost.Key, -1);
                }
                else if (taskSlot == 0 && this.ServiceThread != null)
                {
                    // The post is the one being downloaded: it stays in the queue, and the worker
                    // removes it through RemoveTask once the download returns.
                    if (this.IsCurrentPostInterrupted == false)
                    {
                        // The abort runs on a pool thread, outside the lock, and any exception it
                        // raises is discarded; WebReq may already be null if no request is active.
                        Task.Run(() => {
                            try
                            {
                                if (this.m_MainAppState.WebRequestFileSync.WebReq != null)
                                {
                                    this.m_MainAppState.WebRequestFileSync.WebReq.Abort();
                                }
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }

                    this.IsCurrentPostInterrupted = true;
                }
                else
                {
                    // The post is waiting in the queue (or is the head with no worker running), so
                    // it is removed at once, marked -1, and has the same stored statement run as
                    // in RemoveTask.
                    this.m_TasksInQueue.RemoveAt(taskSlot);

                    var targetPost = this.m_Dal.GetItem<Post>(postId);
                    targetPost.State = -1;
                    this.m_Dal.SaveItem<Post>(targetPost);
                    this.DownloadProgressMessageHandler(targetPost.Key, -1);

                    this.m_Dal.ExecuteScalerValue<int>(StringDecoder.DecodeString(3554), postId);
                }

                // If the queue is now empty, the service exits here as well as in RemoveTask.
                if (this.m_TasksInQueue.Count == 0)
                {
                    this.ExitService();
                }

                this.LatestStartId = startId;
            }
        }


        /// <summary>
        /// "The Thread Function" for File Sync service
        /// </summary>
        public void ThreadFunction()
        {
            // Each pass handles TaskIdInProcess and then calls RemoveTask, even when the post was
            // skipped, so every queued id is consumed exactly once.
            while (true)
            {
                if (String.IsNullOrEmpty(this.TaskIdInProcess) == false)
                {
                    var post = this.m_Dal.GetItem<Post>(this.TaskIdInProcess);

                    // Posts with ID 0 or a Direction other than 1 are not downloaded, but they are
                    // still dequeued below.
                    if (post.ID != 0 && post.Direction == 1)
                    {
                        this.ProcessIncomingAttachment(post);
                    }
                }

                if (this.RemoveTask() == false)
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Raises the create event.
        /// </summary>
        public override void OnCreate()
        {
            base.OnCreate();

            // Both objects must exist before AddTask or CancelTask run, because those methods lock
            // on Locker and read the list.
            this.Locker = new Object();
            this.m_TasksInQueue = new List<string>();
        }


        /// <summary>
        /// Raises the start command event.
        /// </summary>
        /// <returns>The start command.</returns>
        /// <param name="intent">Intent.</param>
        /// <param name="flags">Flags.</param>
        /// <param name="startId">Start identifier.</param>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // The application state and the DAL are re-read on every start command before the
            // command is dispatched.
            var app = (PxtDroidCore.Application)this.Application;
            this.m_MainAppState = app.MainAppState;
            this.m_Dal = (InstituteDal)this.m_MainAppState.InstDal;

            var command = intent.GetStringExtra(StringDecoder.DecodeString(3498));
            var postId = intent.GetStringExtra(StringDecoder.DecodeString(3636));

            // The command and post id are read from intent extras; a command that matches neither
            // value is ignored, but the DAL references are still refreshed.
            if (command == StringDecoder.DecodeString(3652))
            {
                this.AddTask(postId, startId);
            }
            else if (command == StringDecoder.DecodeString(3662))
            {
                this.CancelTask(postId, startId);
            }

            // NotSticky lets the system skip restarting the service after a kill; the queue lives
            // only in memory.
            return StartCommandResult.NotSticky;
        }


        /// <summary>
        /// Download Progress message handler
        /// </summary>
        /// <param name="postId">Post identifier.</param>
        /// <param name="percentageCompleted">Percentage completed.</param>
        public void DownloadProgressMessageHandler(String postId, int percentageCompleted)
        {
            // Values of 100 or more are capped, so 100 becomes 99; negative state codes such as -4
            // pass through unchanged.
            if (percentageCompleted > 99)
            {
                percentageCompleted = 99;
            }

            // The shared state field is updated only for the post currently marked as being
            // downloaded; all values go to UpdatePostProgress.
            if (this.m_MainAppState.BeingDownloadedPostId == postId)
            {
                this.m_MainAppState.BeingDownloadedState = percentageCompleted;
            }

            this.m_MainAppState.UpdatePostProgress(postId, percentageCompleted);
        }


        /// <summary>
        /// Downloads a received post's attachment.
        /// </summary>
        /// <returns>Always <c>true</c>.</returns>
        /// <param name="target">Target.</param>
        private bool ProcessIncomingAttachment(Post target)
        {
            // The post is marked -4 and saved before the download starts.
            target.State = -4;
            this.m_Dal.SaveItem<Post>(target);
            this.DownloadProgressMessageHandler(target.Key, -4);

            var filePath = System.IO.Path.Combine(this.m_MainAppState.MessageFilesPath, target.LocalImageFileName);

            this.m_MainAppState.BeingDownloadedPostId = target.Key;
            this.m_MainAppState.BeingDownloadedState = -4;

            // An empty checksum is passed when no PostFields row exists for the post (ID is 0).
            var checksum = String.Empty;
            var pf = this.m_Dal.GetItem<PostFields>(target.Key);
            if (pf.ID != 0)
            {
                checksum = pf.FileChecksum;
            }

            // Blocks until the download finishes; the URL joins StorageUrl, MessageStorageId, a
            // decoded string and ResId. Progress is reported through
            // DownloadProgressMessageHandler, and the shared WebRequestFileSync is passed so that
            // CancelTask can abort it.
            var status = InstMsgSyncService.DownloadFile(this.m_MainAppState.StorageUrl + this.m_MainAppState.MessageStorageId + StringDecoder.DecodeString(3678) + target.ResId, filePath, target.Key, this.DownloadProgressMessageHandler, this.m_MainAppState.WebRequestFileSync, true, checksum);
            // Cleared right after the download, so progress handling no longer updates
            // BeingDownloadedState for this post.
            this.m_MainAppState.BeingDownloadedPostId = String.Empty;

            if (status == HttpStatusCode.OK)
            {
                try
                {
                    // Post-processing of the file runs only after an OK status, and any failure in
                    // it is discarded, so the post is still marked -2.
                    if (target.Type == 2)
                    {
                        var bm = Imaging.DecodeBitmap(filePath);
                        if (bm != null)
                        {
                            // Type 2 files are decoded and written again as a JPEG at quality 80,
                            // under the same file name, into the thumbnail folder.
                            Imaging.CompressBitmapToFileEx(bm, System.IO.Path.Combine(this.m_MainAppState.ThumbnailImagesPath, target.LocalImageFileName), Bitmap.CompressFormat.Jpeg, 80);
                            bm.Dispose();
                        }
                    }
                    else if (target.Type == 3
                                &&
                             target.FileExtension.ToLower() == StringDecoder.DecodeString(3684)
                            )
                    {
                        try
                        {
                            using (var player = new MediaPlayer())
                            {
                                // For type 3 with a matching extension, the file is prepared to
                                // read its duration; the value is kept on target and persisted by
                                // the save below.
                                player.SetDataSource(filePath);

                                player.Prepare();

                                target.AudioDurationInMs = player.Duration;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }

                // This save also stores any AudioDurationInMs that was set above.
                target.State = -2;
                this.m_Dal.SaveItem<Post>(target);
                this.DownloadProgressMessageHandler(target.Key, -2);
            }
            else
            {
                // A 416 status is treated the same as success and marks the post -2; every other
                // status marks it -1.
                if (status == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    target.State = -2;
                    this.m_Dal.SaveItem<Post>(target);
                    this.DownloadProgressMessageHandler(target.Key, -2);
                }
                else
                {
                    target.State = -1;
                    this.m_Dal.SaveItem<Post>(target);
                    this.DownloadProgressMessageHandler(target.Key, -1);
                }
            }

            return true;
        }


        /// <summary>
        /// Gets the file checksum.
        /// </summary>
        /// <returns>The file checksum.</returns>
        /// <param name="filePath">File path.</param>
        public static String GetFileChecksum(String filePath)
        {
            // Returns an empty string if the file cannot be opened or hashed.
            String ret = String.Empty;

            FileStream stream = null;

            try
            {
                // FileMode.Open throws if the file does not exist; the catch below swallows this
                // and ret stays empty.
                stream = new FileStream(filePath, FileMode.Open);
                stream.Position = 0;

                var sha256 = SHA256.Create();
                // SHA-256 over the whole stream produces 32 bytes.
                var hashBytes = sha256.ComputeHash(stream);

                // Each of the 32 bytes is formatted with a decoded format string, and the results
                // are appended in order.
                for (var i = 0; i < hashBytes.Length; i++)
                {
                    var b = hashBytes[i];
                    ret += String.Format(StringDecoder.DecodeString(3696), b);
                }
            }
            catch (Exception)
            {
            }

            // The stream is closed after the try, whether or not hashing succeeded.
            if (stream != null)
            {
                stream.Close();
            }

            return ret;
        }
    }
}
