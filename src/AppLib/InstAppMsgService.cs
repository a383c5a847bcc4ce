/*
 * Handles queued intents that clear stored posts and files, one intent at a time, while a wake
 * lock is held. The command selects one of three branches. One deletes the posts matched by a
 * clause, optionally for a given sender. One deletes all posts and related records and resets a
 * preference. One empties a temp subfolder. For posts of type 2 or 3, the matching files in the
 * message folder are deleted, and for type 2 the thumbnails too, before the rows are removed; each
 * deleting branch then broadcasts completion.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;

using PxtDroidCore;

using Resources;


namespace AppLib
{
    [Service]
    public class InstAppMsgService : BaseIntentService
    {
        private ApplicationState m_MainAppState;


        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="AppLib.InstAppMsgService"/> class.
        /// </summary>
        public InstAppMsgService() : base(StringDecoder.DecodeString(3712)) { }


        /// <summary>
        /// Processing intent
        /// </summary>
        /// <param name="intent">Intent.</param>
        protected override void OnHandleIntent(Intent intent)
        {
            // The command is read after the base call, from ServiceCommand rather than from the
            // intent.
            base.OnHandleIntent(intent);

            var application = (PxtDroidCore.Application)this.Application;
            this.m_MainAppState = application.MainAppState;

            // Taken before the try and released after its catch, so the lock is released even when
            // a branch throws.
            this.AcquireWakeLock();

            try
            {
                var command = this.ServiceCommand;

                if (command == StringDecoder.DecodeString(3750))
                {
                    // An optional sender id narrows both the select and the delete; a missing or
                    // empty id uses the same clause as the delete-all branch.
                    var altSenderId = intent.GetStringExtra(StringDecoder.DecodeString(3858));

                    var clauseAdditionMemSend = String.Empty;

                    if (String.IsNullOrEmpty(altSenderId))
                    {
                        clauseAdditionMemSend = StringDecoder.DecodeString(3876);
                    }
                    else
                    {
                        // Single quotes are doubled so the sender id can sit inside a quoted SQL
                        // literal.
                        clauseAdditionMemSend = StringDecoder.DecodeString(3916) + altSenderId.Replace("'", "''") + StringDecoder.DecodeString(3984);
                    }

                    // Records are loaded before the rows are deleted, because the file names come
                    // from them.
                    var appMessagesForDeletion = this.m_MainAppState.InstDal.QueryRecords<Post>(clauseAdditionMemSend);

                    var messageFilesFolderPath = System.IO.Path.Combine(this.m_MainAppState.MessageFilesPath);
                    var messageThumbnailsFolderPath = System.IO.Path.Combine(this.m_MainAppState.ThumbnailImagesPath);

                    foreach (Post appMessage in appMessagesForDeletion) {

                        var targetPath = String.Empty;

                        // Type 2 and type 3 posts have files in the message folder; only type 2
                        // also has a thumbnail under the same file name.
                        if (appMessage.Type == 2 || appMessage.Type == 3)
                        {
                            targetPath = System.IO.Path.Combine(messageFilesFolderPath, appMessage.LocalImageFileName);
                            if (System.IO.File.Exists(targetPath))
                            {
                                System.IO.File.Delete(targetPath);
                            }
                        }

                        if (appMessage.Type == 2)
                        {
                            targetPath = System.IO.Path.Combine(messageThumbnailsFolderPath, appMessage.LocalImageFileName);
                            if (System.IO.File.Exists(targetPath))
                            {
                                System.IO.File.Delete(targetPath);
                            }
                        }
                    }

                    // The delete statement is chosen with the same rule as the select clause
                    // above, so it targets the same set of posts.
                    var deleteMemSendRecordSql = String.Empty;

                    if (String.IsNullOrEmpty(altSenderId))
                    {
                        deleteMemSendRecordSql = StringDecoder.DecodeString(3990);
                    }
                    else
                    {
                        deleteMemSendRecordSql = StringDecoder.DecodeString(4052) + altSenderId.Replace("'", "''") + StringDecoder.DecodeString(3984);
                    }

                    this.m_MainAppState.InstDal.ExecuteScalerValue<int>(deleteMemSendRecordSql);
                    // The unread count is reset after the rows are deleted.
                    Global.ResetUnreadMessageCount();

                    // Send message to the App
                    this.BroadcastCompletion(StringDecoder.DecodeString(4142), 1, 200, "");

                    // A missing sender id counts as an empty one, as in the select and delete above.
                    if (String.IsNullOrEmpty(altSenderId) || altSenderId.IndexOf(StringDecoder.DecodeString(4168), StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        this.BroadcastCompletion(StringDecoder.DecodeString(4174), 1, 200, altSenderId);
                    }
                }
                else if (command == StringDecoder.DecodeString(3786))
                {
                    // Same file cleanup as the first branch, with the unfiltered clause.
                    var allClause = StringDecoder.DecodeString(3876);

                    var appMessagesForDeletion = this.m_MainAppState.InstDal.QueryRecords<Post>(allClause);

                    var messageFilesFolderPath = System.IO.Path.Combine(this.m_MainAppState.MessageFilesPath);
                    var messageThumbnailsFolderPath = System.IO.Path.Combine(this.m_MainAppState.ThumbnailImagesPath);

                    foreach (Post appMessage in appMessagesForDeletion) {
                        var targetPath = String.Empty;

                        if (appMessage.Type == 2 || appMessage.Type == 3)
                        {
                            targetPath = System.IO.Path.Combine(messageFilesFolderPath, appMessage.LocalImageFileName);
                            if (System.IO.File.Exists(targetPath))
                            {
                                System.IO.File.Delete(targetPath);
                            }
                        }

                        if (appMessage.Type == 2)
                        {
                            targetPath = System.IO.Path.Combine(messageThumbnailsFolderPath, appMessage.LocalImageFileName);
                            if (System.IO.File.Exists(targetPath))
                            {
                                System.IO.File.Delete(targetPath);
                            }
                        }
                    }

                    var deleteAppMessageSql = StringDecoder.DecodeString(3990);

                    // Three stored statements run in turn after the file cleanup.
                    this.m_MainAppState.InstDal.ExecuteScalerValue<int>(deleteAppMessageSql);
                    this.m_MainAppState.InstDal.ExecuteScalerValue<int>(StringDecoder.DecodeString(4200));
                    this.m_MainAppState.InstDal.ExecuteScalerValue<int>(StringDecoder.DecodeString(4248));
                    Global.ResetUnreadMessageCount();

                    // Stores a fixed value for a fixed preference key.
                    PlatformUtils.SetStringPreference(StringDecoder.DecodeString(2670), StringDecoder.DecodeString(4294), StringDecoder.DecodeString(324));

                    this.BroadcastCompletion(StringDecoder.DecodeString(4142), 1, 200, "");
                }
                else if (command == StringDecoder.DecodeString(3820))
                {
                    // Path.Combine with one element returns the temp path unchanged.
                    var extTempDirPath = Path.Combine(new string[] { this.m_MainAppState.TempStoragePath });

                    var dirTemp = Path.Combine(extTempDirPath, StringDecoder.DecodeString(4338));

                    // If the folder is missing, GetFiles throws, and the outer catch ends the
                    // branch.
                    var filePaths = System.IO.Directory.GetFiles(dirTemp);

                    try
                    {
                        // The first file that fails to delete stops the loop, and the remaining
                        // files are left in place.
                        for (var i = 0; i < filePaths.Length; i++)
                        {
                            File.Delete(filePaths[i]);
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

            // Runs after every command, including unknown ones, which fall through all branches.
            this.ReleaseWakeLock();
        }
    }
}
