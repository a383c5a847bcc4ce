/*
 * Forwards broadcast intents to an activity's callback on that activity's UI thread. Before that,
 * it tags each intent with the extra cmd=new and reads the integer ResultCode extra, which is 0
 * when absent. When the callback returns true, any non-empty GNMESSAGE extra is shown as a short
 * toast.
 */
using System;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AppLib
{
	[BroadcastReceiver]
	public class AppServiceBroadcastReceiver : BroadcastReceiver
	{
	    private readonly ApiCallback _apiCallback;
	    private readonly Activity _act;

	    /// <summary>
	    /// Android needs a public parameterless constructor to create a receiver itself; this form
	    /// leaves the activity and callback null.
	    /// </summary>
	    public AppServiceBroadcastReceiver() { }

	    public AppServiceBroadcastReceiver(Activity act, ApiCallback apiCallback) {
	        _act = act;
	        _apiCallback = apiCallback;
	    }

	    public override void OnReceive(Context context, Intent intent) {
            // Exceptions raised while tagging the intent or posting the work are discarded;
            // exceptions thrown later inside the UI-thread lambda are outside this try.
            try {
                intent.PutExtra("cmd", "new");

                var code = intent.GetIntExtra("ResultCode", default(int));
                _act.RunOnUiThread(() => {
                    if (_apiCallback(intent.Action, code, intent)) {
                        var msg = intent.GetStringExtra("GNMESSAGE");
                        if (!string.IsNullOrEmpty(msg))
                            Toast.MakeText(_act, msg, ToastLength.Short).Show();
                    }
                });
            } catch (Exception) { }
        }
    }
}
