/*
 * Listens for connectivity changes only after it has been enabled, since it starts out disabled.
 * Once any connection type is available, it disables itself and starts InstMsgSyncService with a
 * sync request tagged INTERNETCONNECTIONCHANGED. While there is still no connection, it stays
 * enabled and waits for the next change.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Widget;

namespace AppLib
{
    [BroadcastReceiver(Enabled = false), IntentFilter(new[] { "android.net.conn.CONNECTIVITY_CHANGE" }, Priority = -1000)]
    public class InternetChangeBCReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                if (Global.GetInternetConnectionType() != ConnectionType.None)
                {
                    var bcReceiver = new ComponentName(context, Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver)));
                    // Disabling itself before starting the service stops later broadcasts until it
                    // is enabled again; DontKillApp keeps the running process alive during the
                    // state change.
                    context.PackageManager.SetComponentEnabledSetting(bcReceiver, ComponentEnabledState.Disabled,
                        ComponentEnableOption.DontKillApp);
                    var serviceIntent = new Intent(context, typeof(InstMsgSyncService)).PutExtra("_id", "sync").PutExtra("EventType", "INTERNETCONNECTIONCHANGED");
                    context.StartService(serviceIntent);
                }
            }
            catch (Exception){}
        }
    }
}
