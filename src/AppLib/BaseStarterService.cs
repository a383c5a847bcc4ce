/*
 * Base for started services that run work on a thread under a partial wake lock and report a
 * result code by ordered broadcast. ExitService clears the thread reference, releases the lock and
 * calls StopSelf with LatestStartId, so the service stops only if no newer start request has
 * arrived since that id was recorded.
 */
using Android.App;
using Android.Content;
using Android.OS;
using System.Threading;

namespace AppLib
{
    public class BaseStarterService : Service
    {
        public int LatestStartId;
        public PowerManager.WakeLock WakeLock;
        public Thread ServiceThread;

        /// <summary>
        /// Null means clients cannot bind; the service is used only through start requests.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public bool AcquireWakeLock()
        {
            try
            {
                PowerManager pm = PowerManager.FromContext(Application);
                WakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "server");

                WakeLock.Acquire();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public void ReleaseWakeLock()
        {
            if (WakeLock != null)
                WakeLock.Release();

            WakeLock = null;
        }

        public virtual void ExitService()
        {
            ServiceThread = null;
            ReleaseWakeLock();
            StopSelf(LatestStartId);
        }

        public void BroadcastCompletion(string action, int code)
        {
            try
            {
                Intent intent = new Intent(action);
                intent.PutExtra("ResultCode", code);
                SendOrderedBroadcast(intent, null);
            }
            catch { }
        }
    }
}
