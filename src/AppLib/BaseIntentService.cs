/*
 * Base for intent services that read a "command" extra, hold a partial wake lock while working,
 * and announce results by broadcast. OnHandleIntent stores the extra in ServiceCommand for derived
 * code. AcquireWakeLock and ReleaseWakeLock share the WakeLock field, so a release drops whichever
 * lock was acquired last. BroadcastCompletion sends a result intent through the local broadcast
 * manager and, depending on a numeric backup strategy, also as an app-wide ordered broadcast.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Content;

namespace AppLib
{
    public class BaseIntentService : IntentService
    {
        protected PowerManager.WakeLock WakeLock;
        protected string ServiceCommand;

        public BaseIntentService(string serviceIdentifier) : base(serviceIdentifier)
        { }

        protected override void OnHandleIntent(Intent intent)
        {
            ServiceCommand = intent.GetStringExtra("command");
        }

        /// <summary>
        /// Returns false instead of throwing when the lock cannot be created or acquired; each call
        /// replaces WakeLock with a new lock.
        /// </summary>
        protected bool AcquireWakeLock()
        {
            try
            {
                PowerManager pm = PowerManager.FromContext(Application);
                WakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "services");

                WakeLock.Acquire();

                return true;
            }
            catch
            {
                return false;
            }
        }

        protected void ReleaseWakeLock()
        {
            if (WakeLock != null)
                WakeLock.Release();

            WakeLock = null;
        }

        /// <summary>
        /// Strategies 2 and 4 always add an ordered broadcast after the synchronous local one, 3
        /// adds it conditionally, and any other value sends locally only; every exception is
        /// swallowed.
        /// </summary>
        public void BroadcastCompletion(string action, int backupStrategy, int code = 0, string key = "")
        {
            try
            {
                Intent intent = new Intent(action);

                intent.PutExtra("ResultCode", code);
                intent.PutExtra("ResultKey", key);

                LocalBroadcastManager.GetInstance(Application).SendBroadcastSync(intent);

                switch (backupStrategy)
                {
                    case 4:
                        SendOrderedBroadcast(intent, null);
                        break;

                    case 2:
                        SendOrderedBroadcast(intent, null);
                        break;

                    case 3:
                        // A local AppServiceBroadcastReceiver marks the intent with "cmd" "new", so
                        // strategy 3 sends app-wide only when no local receiver relayed it.
                        if (intent.GetStringExtra("cmd") != "new")
                            SendOrderedBroadcast(intent, null);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike the string overload, strategy 4 here skips the local broadcast and sends only the
        /// ordered one.
        /// </summary>
        public void BroadcastCompletion(Intent intent, int backupStrategy)
        {
            try
            {
                if (backupStrategy == 4)
                {
                    SendOrderedBroadcast(intent, null);
                    return;
                }

                LocalBroadcastManager.GetInstance(Application).SendBroadcastSync(intent);

                switch (backupStrategy)
                {
                    case 2:
                        SendOrderedBroadcast(intent, null);
                        break;

                    case 3:
                        if (intent.GetStringExtra("cmd") != "new")
                            SendOrderedBroadcast(intent, null);
                        break;
                }
            }
            catch { }
        }
    }
}
