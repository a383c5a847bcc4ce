using System;
using Android.Content;
using Android.Net;
using PxtDroidCore;
using Resources;

namespace AppLib
{
    /// <summary>Connection types as Global.GetInternetConnectionType reports them.</summary>
    public static class ConnectionType
    {
        public const int None = 0;
        public const int Mobile = 1;
        public const int WiFi = 2;
    }

    /// <summary>Device-wide state of the app: the connection type and the counters kept in preferences.</summary>
    public static class Global
    {
        const string UnreadCountKey = "UnreadMessageCount";
        const string SyncPendingKey = "SyncPending";
        static readonly object counterLock = new object();

        public static int GetInternetConnectionType()
        {
            var cm = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
            var info = cm?.ActiveNetworkInfo;
            if (info == null || !info.IsConnected)
                return ConnectionType.None;
            return info.Type == ConnectivityType.Wifi ? ConnectionType.WiFi : ConnectionType.Mobile;
        }

        public static int GetUnreadMessageCount()
        {
            return PlatformUtils.GetIntPreference(FConstants.prefNameSpace, UnreadCountKey, 0);
        }

        public static void IncrementUnreadMessageCount()
        {
            lock (counterLock)
                PlatformUtils.SetIntPreference(FConstants.prefNameSpace, UnreadCountKey, GetUnreadMessageCount() + 1);
        }

        public static void ResetUnreadMessageCount()
        {
            lock (counterLock)
                PlatformUtils.SetIntPreference(FConstants.prefNameSpace, UnreadCountKey, 0);
        }

        public static void ResetSyncPending()
        {
            PlatformUtils.SetBoolPreference(FConstants.prefNameSpace, SyncPendingKey, false);
        }
    }

    public static class AppMain
    {
        /// <summary>The intent extra under which the web page's message text reaches the compose screens.</summary>
        public static readonly string IntentMsgTextExtraKey = StringDecoder.DecodeString(1394);

        /// <summary>Type code of a public photo message: an image post, as TextMessageBase sends its rendered image ("03").</summary>
        public const string TrnsPubMsgTypeCode = "03";
    }
}
