// Stand-in for the small parts of Mono.Android the code calls outside Android.App/Content:
// Android.OS (Bundle, Build, PowerManager and wake locks, service enums), Android.Runtime, Android
// (Manifest, framework Resource ids), Android.Net (Uri, connectivity from Device.Connectivity),
// Android.Text.ClipboardManager, Android.Views.InputMethods, Android.Media.MediaPlayer (reads the
// duration of WAV and MP3 files; anything else fails to prepare), Android.Widget.Toast (recorded).
using System;
using System.IO;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public enum BuildVersionCodes { M = 23, P = 28 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Settable so the host can pick the API level (Reset sets it back to P); on Android
            /// SDK_INT is a read-only constant of the running system.
            /// </summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.P;
        }
    }

    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    [Flags]
    public enum WakeLockFlags { Partial = 1 }

    public sealed class PowerManager : Java.Lang.Object
    {
        public static PowerManager FromContext(Context context)
        {
            return (PowerManager)context.GetSystemService(Context.PowerService);
        }

        /// <summary>
        /// The level flags and the tag are ignored; every lock only counts Acquire and Release
        /// calls.
        /// </summary>
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) { return new WakeLock(); }

        // A held wake lock keeps the device busy: Device.WaitForIdle waits for its release.
        public sealed class WakeLock : Java.Lang.Object
        {
            int count;

            public void Acquire()
            {
                Interlocked.Increment(ref count);
                Device.AddWork(1);
            }

            public void Release()
            {
                if (Interlocked.Decrement(ref count) < 0)
                {
                    Interlocked.Increment(ref count);
                    throw new InvalidOperationException("WakeLock under-locked");
                }
                Device.AddWork(-1);
            }
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }

    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleSpinnerDropDownItem = 17367049;
        }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) { return new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString))); }

        // "scheme:" only when it comes before any '/', '?' or '#'.
        public string Scheme
        {
            get
            {
                int i = text.IndexOf(':');
                return i > 0 && text.IndexOfAny(new[] { '/', '?', '#' }, 0, i) < 0 ? text.Substring(0, i) : null;
            }
        }

        public string Path
        {
            get
            {
                var rest = Scheme == null ? text : text.Substring(Scheme.Length + 1);
                if (rest.StartsWith("//"))
                {
                    int slash = rest.IndexOfAny(new[] { '/', '?', '#' }, 2);
                    rest = slash < 0 ? "" : rest.Substring(slash);
                }
                int end = rest.IndexOfAny(new[] { '?', '#' });
                return System.Uri.UnescapeDataString(end < 0 ? rest : rest.Substring(0, end));
            }
        }

        public override string ToString() { return text; }
    }

    public enum ConnectivityType { Mobile = 0, Wifi = 1 }

    public sealed class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo
        {
            get
            {
                int c = Device.Connectivity;
                return c == 0 ? null : new NetworkInfo(c == 2 ? ConnectivityType.Wifi : ConnectivityType.Mobile);
            }
        }
    }

    public sealed class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo(ConnectivityType type) { Type = type; }

        public ConnectivityType Type { get; }
        /// <summary>
        /// Always true whatever Device.Connectivity says; Connectivity 0 yields no NetworkInfo at
        /// all, 2 gives Wifi and any other value gives Mobile.
        /// </summary>
        public bool IsConnected => true;
    }
}

namespace Android.Text
{
    public class ClipboardManager : Java.Lang.Object
    {
        public string Text { get; set; }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    // The device has no soft keyboard on screen, so hiding it changes nothing (Android then answers false).
    public sealed class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(object windowToken, HideSoftInputFlags flags)
        {
            return false;
        }
    }
}

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        string path;
        int duration = -1;

        public int Duration => duration;

        public void SetDataSource(string path)
        {
            if (!File.Exists(path)) throw new IOException("setDataSource failed.");
            this.path = path;
        }

        public void Prepare()
        {
            var data = File.ReadAllBytes(path ?? throw new InvalidOperationException("No data source"));
            duration = WavDuration(data);
            if (duration < 0) duration = Mp3Duration(data);
            if (duration < 0) throw new IOException("Prepare failed.: status=0x1");
        }

        /// <summary>
        /// Android's Release frees the native player, and later calls throw IllegalStateException;
        /// here only the path is forgotten, so Duration keeps its last value and Prepare throws
        /// InvalidOperationException.
        /// </summary>
        public void Release() { path = null; }

        protected override void Dispose(bool disposing) { Release(); }

        static int WavDuration(byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE") return -1;
            int byteRate = 0;
            for (int i = 12; i + 8 <= d.Length;)
            {
                var id = Encoding.ASCII.GetString(d, i, 4);
                int size = BitConverter.ToInt32(d, i + 4);
                if (id == "fmt " && i + 20 <= d.Length) byteRate = BitConverter.ToInt32(d, i + 16);
                if (id == "data" && byteRate > 0) return (int)(Math.Min(size, d.Length - i - 8) * 1000L / byteRate);
                if (size < 0) break;
                i += 8 + size + (size & 1);
            }
            return -1;
        }

        // Walks the MPEG audio Layer III frames (after an ID3v2 tag) and adds up their samples.
        static int Mp3Duration(byte[] d)
        {
            int i = 0;
            if (d.Length > 10 && d[0] == 'I' && d[1] == 'D' && d[2] == '3')
                i = 10 + ((d[6] & 0x7f) << 21 | (d[7] & 0x7f) << 14 | (d[8] & 0x7f) << 7 | (d[9] & 0x7f));
            int[] v1 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
            int[] v2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
            int[] rates = { 44100, 48000, 32000 };
            long samples = 0;
            int frames = 0, rate = 0;
            while (i + 4 <= d.Length && d[i] == 0xFF && (d[i + 1] & 0xE0) == 0xE0)
            {
                int version = (d[i + 1] >> 3) & 3, layer = (d[i + 1] >> 1) & 3;
                int br = d[i + 2] >> 4, sr = (d[i + 2] >> 2) & 3, pad = (d[i + 2] >> 1) & 1;
                if (version == 1 || layer != 1 || br == 0 || br == 15 || sr == 3) break;
                bool mpeg1 = version == 3;
                rate = rates[sr] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
                int len = (mpeg1 ? 144000 : 72000) * (mpeg1 ? v1 : v2)[br] / rate + pad;
                samples += mpeg1 ? 1152 : 576;
                frames++;
                i += len;
            }
            return frames < 2 ? -1 : (int)(samples * 1000 / rate);
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text) { this.text = text; }

        /// <summary>
        /// The context and duration are ignored and nothing is drawn; Show only hands the text to
        /// Device.Toasted, and SetGravity does nothing.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast(text); }

        public static Toast MakeText(Context context, int resId, ToastLength duration) { return new Toast(context.GetString(resId)); }

        public void SetGravity(Android.Views.GravityFlags gravity, int xOffset, int yOffset) { }

        public void Show() { Device.Toasted(text); }
    }
}
