/*
 * Tests the app's compose screens end to end against the in-memory institute server. Each test
 * starts a screen through the web view's plugin bridge, fills it in and confirms its dialogs. It
 * then checks what the server received, which toasts appeared and which files were left in the
 * app's temp folder. The app is launched once per TestHost, and every test in the class shares it
 * and the server, so tests finish the screens they leave open and restore any server setting they
 * change. The helpers poll with time limits until a dialog, toast, upload or render shows up.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using App;
using ApiServer;
using AppLib;
using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;
using Plugin.FilePicker;
using SkiaSharp;
using Xunit;

namespace Tests
{
    public class ComposeTests : IClassFixture<TestHost>
    {
        readonly TestHost host;
        /// <summary>
        /// These are static because xUnit builds a new ComposeTests for every test. They let the
        /// app start and the home page load only once per TestHost fixture, and again only when a
        /// different host is passed in.
        /// </summary>
        static MainActivity main;
        static TestHost mainHost;

        public ComposeTests(TestHost host)
        {
            this.host = host;
            if (mainHost != host)
            {
                host.StartApp();
                main = (MainActivity)Device.Launch(typeof(MainActivity));
                Assert.True(SpinWait.SpinUntil(() => main.HomePageLoaded, 30000), "home page not loaded");
                mainHost = host;
            }
            // Both lists are cleared for every test so that WaitToast and WaitReceived see only
            // what the current test causes. Received gathers every SendPublicMsg on the shared
            // server.
            lock (Device.Toasts) Device.Toasts.Clear();
            host.Server.Received.Clear();
        }

        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// This is the folder where compose screens put their copies and renders. Tests take a
        /// snapshot of it before a step, and NewFiles then finds what that step created.
        /// </summary>
        static string Temp => ((PxtDroidCore.Application)Device.Application).MainAppState.TempStoragePath;

        /// <summary>The page's bridge call; returns the compose screen it started.</summary>
        static T Open<T>(string action, string text) where T : Activity
        {
            var webView = main.FindViewById<SystemWebView>(Resource.Id.main_webview);
            // Calls the plugin as the page's script would: callback id "cb" and a JSON array whose
            // only argument is the UTF-8 base64 of text (see B64). For example, "x" goes as
            // ["eA=="]. An answer other than Ok within 10 s fails the test.
            var cb = webView.CordovaWebView.PluginManager.Exec(Resources.StringDecoder.DecodeString(42), action, "cb", JsonSerializer.Serialize(new[] { B64(text) }));
            Assert.Equal(PluginResult.Status.Ok, cb.WaitForResult(10000).ResultStatus);
            // Takes the newest entry of type T in Device.Activities, so the screen this call
            // started wins over older ones of the same type.
            lock (Device.Activities) return (T)Device.Activities.Last(a => a is T);
        }

        static AlertDialog Dialog(string text)
        {
            // Waits up to 20 s until a dialog is open and the newest entry of Device.Dialogs
            // contains text, then returns the newest open dialog. A dialog with other text fails
            // the test.
            Assert.True(SpinWait.SpinUntil(() => { lock (Device.Dialogs) return Device.OpenDialogs.Count > 0 && Device.Dialogs.Last().Contains(text); }, 20000), "no dialog: " + text);
            lock (Device.Dialogs) return (AlertDialog)Device.OpenDialogs.Last();
        }

        static void WaitToast(string text) =>
            Assert.True(SpinWait.SpinUntil(() => { lock (Device.Toasts) return Device.Toasts.Contains(text); }, 20000), "no toast: " + text);

        ReceivedMessage WaitReceived(int count = 1)
        {
            // Waits for at least count sends, then requires exactly count, so a duplicate send
            // also fails. The count is cumulative since the constructor cleared Received, so a
            // test's fourth send waits with 4.
            Assert.True(SpinWait.SpinUntil(() => host.Server.Received.Count >= count, 20000), "nothing received");
            Assert.Equal(count, host.Server.Received.Count);
            return host.Server.Received.Last();
        }

        static void Type(TextMessageActivity screen, string text) => screen.FindViewById<EditText>(Resource.Id.et_message).Text = text;

        /// <summary>
        /// Draws a sky-blue image with an orange-red circle at its centre whose radius is a third
        /// of the height; 2400 by 1200 gives radius 400 at (1200, 600). A path ending in .png is
        /// encoded as PNG, any other as JPEG at quality 90.
        /// </summary>
        static string WriteImage(string path, int width, int height)
        {
            using (var bmp = new SKBitmap(width, height))
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(SKColors.SkyBlue);
                canvas.DrawCircle(width / 2, height / 2, height / 3, new SKPaint { Color = SKColors.OrangeRed });
                var format = path.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
                File.WriteAllBytes(path, bmp.Encode(format, 90).ToArray());
            }
            return path;
        }

        /// <summary>
        /// Lists the files in Temp that match pattern and were not in the earlier snapshot before.
        /// </summary>
        static string[] NewFiles(string[] before, string pattern) => Directory.GetFiles(Temp, pattern).Except(before).ToArray();

        static void AnswerPick(string path) =>
            Device.ActivityResultHandler = i => (Result.Ok, new Intent().SetData(Android.Net.Uri.Parse("file://" + path)));

        /// <summary>
        /// The server stub picks the resource whose name ends the storage path, so the "messages/"
        /// segment is not checked.
        /// </summary>
        byte[] Stored(string resId) =>
            new HttpClient().GetByteArrayAsync(host.Server.StorageUrl + "messages/" + resId).Result;

        // A user action that renders the preview; waits for the render to end.
        static AlertDialog Render(AlertDialog d, Action action)
        {
            // When d is null, the action must open the "Send as image?" dialog. The render counts
            // as done once the progress bar is invisible and the right button is enabled again, so
            // callers read the rendered file only after this returns.
            action();
            d ??= Dialog("Send as image?");
            Assert.True(SpinWait.SpinUntil(() => d.FindViewById<ProgressBar>(Resource.Id.pb_progress).Visibility == ViewStates.Invisible
                && d.FindViewById<ImageButton>(Resource.Id.btn_right).Enabled, 20000), "no preview");
            return d;
        }

        [Fact]
        public void TextMessageSendsTypedTextWithForPrefix()
        {
            var screen = Open<TextMessageActivity>("callNativeInitChatMsg", "For class 5: ");
            // The label drops the prefix's trailing space, but the sent text keeps it: "For class
            // 5: " plus the typed text.
            Assert.Equal("For class 5:", screen.FindViewById<TextView>(Resource.Id.tv_for).Text);
            Type(screen, "Exam on Monday ✓");
            screen.FindViewById<Button>(Resource.Id.btn_send_text).PerformClick();
            Dialog("Send message?").PerformPositive();

            var m = WaitReceived();
            Assert.Equal(("01", "For class 5: Exam on Monday ✓"), (m.Type, m.Text));
            WaitToast("Successfully sent.");
            Assert.True(SpinWait.SpinUntil(() => screen.IsFinishing, 10000));
        }

        [Fact]
        public void TextMessageServerFailureToastsCodeAndKeepsScreen()
        {
            var screen = Open<TextMessageActivity>("callNativeInitChatMsg", "For all: ");
            Type(screen, "Holiday");
            // A code that differs from the request's makes the server stub answer 403 to every API
            // call. The finally block restores T01 even when an assertion fails, because the other
            // tests share this server.
            host.Server.InstCode = "OTHER";
            try
            {
                screen.FindViewById<Button>(Resource.Id.btn_send_text).PerformClick();
                Dialog("Send message?").PerformPositive();
                WaitToast("Cannot send message, error 403.");
            }
            finally { host.Server.InstCode = "T01"; }
            // On failure the screen stays open and nothing reaches the server.
            Assert.False(screen.IsFinishing);
            Assert.Empty(host.Server.Received);
            screen.Finish();
        }

        [Fact]
        public void TextMessageIgnoresBlankTextAndBlocksOverlongText()
        {
            var screen = Open<TextMessageActivity>("callNativeInitChatMsg", "For all: ");
            Button text = screen.FindViewById<Button>(Resource.Id.btn_send_text), image = screen.FindViewById<Button>(Resource.Id.btn_send_image);
            int dialogs = Device.Dialogs.Count;
            // Text of only whitespace opens no dialog from either button, so the count of dialogs
            // stays the same.
            Type(screen, "  \n\t ");
            text.PerformClick();
            image.PerformClick();
            Assert.Equal(dialogs, Device.Dialogs.Count);

            // 5000 characters is the largest length allowed: 5001 shows in the counter and
            // disables both buttons, and 5000 enables them again.
            Type(screen, new string('a', 5001));
            Assert.Equal("5001", screen.FindViewById<TextView>(Resource.Id.tv_char).Text);
            Assert.False(text.Enabled || image.Enabled);
            Type(screen, new string('a', 5000));
            Assert.True(text.Enabled && image.Enabled);
            screen.Finish();
        }

        [Fact]
        public void MessageAsImageRendersThemedNoteUploadsItAndKeepsTheTheme()
        {
            var screen = Open<TextMessageActivity>("callNativeInitChatMsg", "Dear parents, ");
            Type(screen, "the school trip leaves at 8:00 on Friday.\r\nPlease bring lunch and a raincoat.");
            var before = Directory.GetFiles(Temp);
            var d = Render(null, () => screen.FindViewById<Button>(Resource.Id.btn_send_image).PerformClick());
            // Position 1 is the default on a first render. The test picks 7 below and later checks
            // that the next note opens with it.
            Assert.Equal(1, d.FindViewById<Spinner>(Resource.Id.sp_theme).SelectedItemPosition);
            Assert.Equal(ViewStates.Visible, d.FindViewById<ImageView>(Resource.Id.iv_preview).Visibility);
            // A render leaves one new .jpg plus one new file ending _c.jpg. The note is the one
            // without that suffix.
            var rendered = NewFiles(before, "*.jpg").Single(f => !f.EndsWith("_c.jpg"));
            Assert.Single(NewFiles(before, "*_c.jpg"));
            var first = File.ReadAllBytes(rendered);

            // Each change renders again into the same file, so its bytes must differ from the
            // previous render.
            Render(d, () => d.FindViewById<Spinner>(Resource.Id.sp_theme).SetSelection(7));
            var cork = File.ReadAllBytes(rendered);
            Assert.NotEqual(first, cork);
            Render(d, () => d.FindViewById<ImageButton>(Resource.Id.btn_center).PerformClick());
            Assert.NotEqual(cork, File.ReadAllBytes(rendered));
            d.FindViewById<LinearLayout>(Resource.Id.ll_watermark).PerformClick();
            lock (Device.Toasts) Assert.StartsWith("* Watermark can be turned off.", Device.Toasts.Last());
            // The watermark tap only shows a toast, so these bytes are the final render that must
            // be uploaded.
            var note = File.ReadAllBytes(rendered);
            d.PerformPositive();

            var m = WaitReceived();
            // An image note goes as type 03 with empty text, and its resource is named after the
            // rendered file.
            Assert.Equal(("03", "", Path.GetFileName(rendered)), (m.Type, m.Text, m.ResName));
            Assert.Equal(note, Stored(m.ResId));
            using (var bmp = SKBitmap.Decode(note))
                Assert.Equal(400, bmp.Width);
            WaitToast("Successfully sent.");
            Assert.True(SpinWait.SpinUntil(() => screen.IsFinishing, 10000));
            // The rendered file is deleted once the send has succeeded.
            Assert.False(File.Exists(rendered));

            var again = Open<TextMessageActivity>("callNativeInitChatMsg", "x");
            Type(again, "Next note");
            var d2 = Render(null, () => again.FindViewById<Button>(Resource.Id.btn_send_image).PerformClick());
            // The theme chosen for the earlier note is kept, and the negative button closes the
            // dialog without sending.
            Assert.Equal(7, d2.FindViewById<Spinner>(Resource.Id.sp_theme).SelectedItemPosition);
            d2.PerformNegative();
            again.Finish();
        }

        [Fact]
        public void MessageAsImageConfirmedAfterTheScreenStoppedIsRenderedAgain()
        {
            var screen = Open<TextMessageActivity>("callNativeInitChatMsg", "To all: ");
            Type(screen, "Back after a call.");
            var before = Directory.GetFiles(Temp);
            var d = Render(null, () => screen.FindViewById<Button>(Resource.Id.btn_send_image).PerformClick());
            var rendered = NewFiles(before, "*.jpg").Single(f => !f.EndsWith("_c.jpg"));
            var note = File.ReadAllBytes(rendered);
            Device.Launch(typeof(DocViewerActivity)).Finish();   // another screen covers this one, then closes
            // Covering the screen deletes the render. Confirming afterwards must render again, and
            // the upload still equals the first render byte for byte.
            Assert.False(File.Exists(rendered));

            d.PerformPositive();

            Assert.Equal(note, Stored(WaitReceived().ResId));
            WaitToast("Successfully sent.");
        }

        [Theory]
        [InlineData("class-photo.jpg")]
        [InlineData("class-photo.png")]
        public void GalleryPhotoCompressesPickedImageAndSendsIt(string name)
        {
            var picked = WriteImage(Path.Combine(host.Home, name), 2400, 1200);
            AnswerPick(picked);
            var before = Directory.GetFiles(Temp);
            var screen = Open<GalleryPhotoMessageActivity>("callNativeB64SocialShare", "Sports day");
            var d = Dialog(Device.Application.GetString(Resource.String.str_send_photo_message));
            var ext = Path.GetExtension(name);
            // Ordering on false before true puts the full copy first and the _thumb copy second.
            var copies = NewFiles(before, "*" + ext).OrderBy(f => f.Contains("_thumb")).ToArray();
            Assert.Equal(2, copies.Length);
            Assert.EndsWith("_thumb" + ext, copies[1]);
            // The 2400 by 1200 pick is scaled to 1600 by 800, which keeps its 2:1 ratio.
            using (var bmp = SKBitmap.Decode(copies[0]))
                Assert.Equal((1600, 800), (bmp.Width, bmp.Height));
            var data = File.ReadAllBytes(copies[0]);
            d.PerformPositive();

            var m = WaitReceived();
            // A photo goes as type 03 with the text passed to Open as its text.
            Assert.Equal(("03", "Sports day", Path.GetFileName(copies[0])), (m.Type, m.Text, m.ResName));
            Assert.Equal(data, Stored(m.ResId));
            WaitToast(Device.Application.GetString(Resource.String.str_photo_message_sent));
            Assert.True(SpinWait.SpinUntil(() => screen.IsFinishing, 10000));
            // Both copies are gone from Temp after the send.
            Assert.Empty(NewFiles(before, "*"));
        }

        [Theory]
        [InlineData("notes.txt", true, Resource.String.str_send_img_msg_invalid_img_fili)]
        [InlineData("gone.jpg", false, Resource.String.str_send_img_msg_invalid_img_filen)]
        public void GalleryPhotoRefusesNonImageAndMissingFile(string name, bool exists, int toast)
        {
            var path = Path.Combine(host.Home, name);
            // A file that exists but is not an image, and a path with no file behind it, each give
            // their own toast. Either way the screen closes without sending.
            if (exists) File.WriteAllText(path, "not an image");
            AnswerPick(path);
            var screen = Open<GalleryPhotoMessageActivity>("callNativeB64SocialShare", "x");
            WaitToast(Device.Application.GetString(toast));
            Assert.True(SpinWait.SpinUntil(() => screen.IsFinishing, 10000));
            Assert.Empty(host.Server.Received);
        }

        [Fact]
        public void FileMessageSendsPickedFile()
        {
            var picked = Path.Combine(host.Home, "timetable.pdf");
            // 3000 bytes counting 0 to 255 over and over, because the byte cast wraps at 256.
            var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(picked, data);
            CrossFilePicker.Current.NextFilePath = picked;
            var screen = Open<FileMessageActivity>("QkFTRTY0U1RSSU5HU1RST1JFS0VZWQ==", "New timetable. ");
            Dialog("timetable.pdf").PerformPositive();

            var m = WaitReceived();
            // A file goes as type 2 with its name and size text: 3000 / 1024 = 2.93 gives "2.9
            // KB". The text is Open's prefix, trailing space included.
            Assert.Equal(("2", "timetable.pdf", "2.9 KB", "New timetable. "), (m.Type, m.ResName, m.SizeText, m.Text));
            Assert.Equal(data, Stored(m.ResId));
            WaitToast("ارسال پیغام پستی موفق صورت پذیرفت");
            Assert.True(SpinWait.SpinUntil(() => screen.IsFinishing, 10000));
            // The copy in Temp is removed after the send.
            Assert.False(File.Exists(Path.Combine(Temp, "timetable.pdf")));
        }

        [Fact]
        public void FileMessageRefusesFileOver10MbAndClosesOnCancelledPick()
        {
            var picked = Path.Combine(host.Home, "video.mp4");
            // 10 MiB plus one byte, 10485761, is one byte over the limit.
            File.WriteAllBytes(picked, new byte[10 * 1024 * 1024 + 1]);
            CrossFilePicker.Current.NextFilePath = picked;
            var screen = Open<FileMessageActivity>("QkFTRTY0U1RSSU5HU1RST1JFS0VZWQ==", "x");
            // The pick copies the file into Temp before any size check. The size is refused only
            // on confirming, and the copy is deleted then.
            Assert.True(File.Exists(Path.Combine(Temp, "video.mp4")));
            Dialog("video.mp4").PerformPositive();
            WaitToast("حجم فایل در حال ارسال، بیشتر از ده مگابایت است. انتقال فایل متوقف شد");
            Assert.False(File.Exists(Path.Combine(Temp, "video.mp4")));
            Assert.Empty(host.Server.Received);
            screen.Finish();

            // A null path means the pick was cancelled: the screen is already finishing when Open
            // returns.
            CrossFilePicker.Current.NextFilePath = null;
            Assert.True(Open<FileMessageActivity>("QkFTRTY0U1RSSU5HU1RST1JFS0VZWQ==", "x").IsFinishing);
        }

        static void Sync()
        {
            // Runs the sync service with the command RecMsg and waits up to 30 s for the device to
            // go idle.
            Device.Application.StartService(new Intent(Device.Application, typeof(InstMsgSyncService)).PutExtra("command", "RecMsg"));
            Assert.True(Device.WaitForIdle(30000), "sync did not end");
        }

        [Fact]
        public void SyncBringsEachSentMessageBackAsPost()
        {
            // Syncs once before sending anything. The four sends that follow, one of each kind,
            // wait for counts 1 to 4, because Received is only cleared in the constructor.
            Sync();
            var text = Open<TextMessageActivity>("callNativeInitChatMsg", "To all: ");
            Type(text, "Sports day is moved to May 3.");
            text.FindViewById<Button>(Resource.Id.btn_send_text).PerformClick();
            Dialog("Send message?").PerformPositive();
            WaitReceived(1);

            var note = Open<TextMessageActivity>("callNativeInitChatMsg", "To all: ");
            Type(note, "Bring your kit.");
            var d = Render(null, () => note.FindViewById<Button>(Resource.Id.btn_send_image).PerformClick());
            d.PerformPositive();
            WaitReceived(2);

            AnswerPick(WriteImage(Path.Combine(host.Home, "team.jpg"), 800, 600));
            Open<GalleryPhotoMessageActivity>("callNativeB64SocialShare", "Our team");
            Dialog(Device.Application.GetString(Resource.String.str_send_photo_message)).PerformPositive();
            WaitReceived(3);

            var file = Path.Combine(host.Home, "rules.txt");
            File.WriteAllText(file, "Rule 1: be on time.");
            CrossFilePicker.Current.NextFilePath = file;
            Open<FileMessageActivity>("QkFTRTY0U1RSSU5HU1RST1JFS0VZWQ==", "Rules: ");
            Dialog("rules.txt").PerformPositive();
            WaitReceived(4);

            Sync();
            var dal = ((PxtDroidCore.Application)Device.Application).MainAppState.InstDal;
            // The server stub posts each received message as a public event under the message's
            // id, so after this sync the app's store must hold a Post with that id; an ID of 0
            // counts as missing.
            foreach (var m in host.Server.Received)
            {
                var post = dal.GetItem<Post>(m.Id);
                Assert.True(post.ID != 0, "no post for " + m.Type);
                // Messages with a resource must come back as type 2 and the others as 1, with
                // text, resource name and size text as sent.
                Assert.Equal((m.ResId == null ? 1 : 2, m.Text, m.ResName, m.SizeText), (post.Type, post.Txt, post.ResName, post.FileSizeText));
            }
        }
    }
}
