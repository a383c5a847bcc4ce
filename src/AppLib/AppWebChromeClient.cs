/*
 * Forwards WebView page-load progress to a callback, throttled to about one report a second except
 * at the start and end of a load.
 */
using Android.Webkit;
using Org.Apache.Cordova.Engine;
using System;

namespace AppLib
{
    public class AppWebChromeClient : SystemWebChromeClient
    {
        private OnProgressChanged _callback;
        private DateTime _lastUpdate;
        private int _lastProgress;

        public AppWebChromeClient(SystemWebViewEngine engine, OnProgressChanged callback) : base(engine)
        {
            _callback = callback;
        }

        public override void OnProgressChanged(WebView view, int newProgress)
        {
            base.OnProgressChanged(view, newProgress);

            if (_callback != null && _lastProgress != newProgress)
            {
                bool shouldUpdate = false;
                DateTime now = DateTime.Now;

                // A last report of 100 means a load finished, so a new load's first value passes
                // at once: 100 then 10 reports 10 even within the second.
                if (_lastProgress == 100)
                {
                    shouldUpdate = true;
                }
                else if (newProgress == 100)
                {
                    shouldUpdate = true;
                }
                else if ((now - _lastUpdate).TotalSeconds >= 1)
                {
                    shouldUpdate = true;
                }

                if (shouldUpdate)
                {
                    // Only reported values are stored, so a skipped 40 may still be reported
                    // later.
                    _lastProgress = newProgress;
                    _lastUpdate = now;
                    _callback(newProgress);
                }
            }
        }
    }
}
