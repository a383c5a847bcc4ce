/*
 * Runs a compose screen where the user writes a message of at most 5000 characters and sends it
 * either as text or as a rendered JPEG image. A text send makes two server calls in order:
 * InitPublicMsg returns a session key, and SendPublicMsg carries an encrypted header built from
 * that key. An image send first uploads the picture with CreateMsgResource and then makes the same
 * two calls. For images, BtnSendAsImage_Click builds a dialog whose theme spinner, alignment
 * buttons and watermark controls each call RenderPreviewAsync, which draws the message through
 * CreateMessageImage into imageFilePath and shows it as a preview. The view, resource-id and path
 * properties must be assigned before Init runs, because Init and InitializeTileData read them. The
 * prefix decoded from the launching intent is prepended to every message that is rendered or sent.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using PxtDroidCore;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ui.Styling;

namespace AppLib
{
    /// <summary>
    /// Holds all of the compose logic. The screen's views and resource ids come in through public
    /// properties. The views inside the image dialog are found by the *ResId values each time that
    /// dialog is built.
    /// </summary>
    public class TextMessageBase : PxtDroidCore.Activity
    {
        /// <summary>
        /// Views of the compose screen. Init dereferences EtMessage, BtnDone, TvChar, TvFor,
        /// BtnSendAsText, BtnSendAsImage and BtnCancel, so they must be non-null before it runs.
        /// TvTotal and OuterLayout are used later by the text-changed and keyboard handlers.
        /// </summary>
        public TextMessageEditText EtMessage { get; set; }
        public Button BtnDone { get; set; }
        public LinearLayout OuterLayout { get; set; }
        public TextView TvChar { get; set; }
        public Button BtnSendAsText { get; set; }
        public Button BtnSendAsImage { get; set; }
        public Button BtnCancel { get; set; }
        public TextView TvTotal { get; set; }
        public TextView TvFor { get; set; }

        /// <summary>
        /// Inflated content of the send-as-image dialog. BtnSendAsImage_Click sets it, and
        /// ClearDialog or OnSendImageConfirmed set it back to null. DisableControls, EnableControls
        /// and RenderPreviewAsync test it so that they leave the dialog views alone once the dialog
        /// is gone.
        /// </summary>
        View promptView = null;
        /// <summary>
        /// Layout resource inflated as the dialog content. The *ResId properties below are ids
        /// looked up inside that inflated view.
        /// </summary>
        public int PromptViewResId { get; set; }

        ProgressBar pbProgress;
        public int PbProgressResId { get; set; }

        ImageView ivPreview;
        public int PreviewImageResId { get; set; }

        CheckBox chkWatermark;
        public int ChkWatermarkResId { get; set; }

        SeekBar sbWatermark;
        public int SbWatermarkResId { get; set; }

        LinearLayout llWatermark;
        public int LlWatermarkResId { get; set; }

        Spinner spinner;
        public int SpinnerResId { get; set; }

        ArrayAdapter adapter;
        /// <summary>
        /// Array resource with the theme names shown in the spinner. Its item order must match
        /// noteThemes, because a spinner position is used directly as an index into that array.
        /// </summary>
        public int AdapterDataResId { get; set; }
        public int AdapterViewResId { get; set; }

        ImageButton btnLeft;
        public int LeftBtnResId { get; set; }

        ImageButton btnCenter;
        public int CenterBtnResId { get; set; }

        ImageButton btnRight;
        public int RightBtnResId { get; set; }

        /// <summary>
        /// Tint for the highlighted alignment button. The other two buttons are cleared with a null
        /// filter.
        /// </summary>
        public Color BtnColor { get; set; }

        /// <summary>
        /// Fill painted under tiled backgrounds (mode 3). It shows as a 7-pixel frame around the
        /// tiles.
        /// </summary>
        public Color TipTileBorderColor { get; set; }

        /// <summary>
        /// Drawable and text-color ids for the themes, read only by InitializeTileData. The black
        /// board and green board themes have no text-color id and use white text.
        /// </summary>
        public int ThemeYellowNoteResId { get; set; }
        public int ThemeYellowNoteTxtClrId { get; set; }
        public int ThemeBlueNoteResId { get; set; }
        public int ThemeBlueNoteTxtClrId { get; set; }
        public int ThemeGreenNoteResId { get; set; }
        public int ThemeGreenNoteTxtClrId { get; set; }
        public int ThemeClassicBoardResId { get; set; }
        public int ThemeClassicBoardTxtClrId { get; set; }
        public int ThemeBlackBoardResId { get; set; }
        public int ThemeGreenBoardResId { get; set; }
        public int ThemeCorkBoardResId { get; set; }
        public int ThemeCorkBoardTxtClrId { get; set; }
        public int ThemeCalmIvoryResId { get; set; }
        public int ThemeCalmIvoryTxtClrId { get; set; }
        public int ThemeBrightBlueResId { get; set; }
        public int ThemeBrightBlueTxtClrId { get; set; }
        public int ThemeVintageResId { get; set; }
        public int ThemeVintageTxtClrId { get; set; }
        public int ThemeAngelPinkResId { get; set; }
        public int ThemeAngelPinkTxtClrId { get; set; }
        public int ThemeElegantStripsResId { get; set; }
        public int ThemeElegantStripsTxtClrId { get; set; }
        public int ThemeVibrantResId { get; set; }
        public int ThemeVibrantTxtClrId { get; set; }
        public int ThemeVividResId { get; set; }
        public int ThemeVividTxtClrId { get; set; }
        public int ThemeBrickWallResId { get; set; }
        public int ThemeBrickWallTxtClrId { get; set; }
        public int ThemeRedLeatherResId { get; set; }
        public int ThemeRedLeatherTxtClrId { get; set; }

        public int SimpleAlertDlgThemeId { get; set; }

        /// <summary>
        /// Folder that holds both temporary JPEGs. Init combines it with the timestamp, so it must
        /// be set before Init.
        /// </summary>
        public string TempStoragePath { get; set; }

        /// <summary>
        /// Currently open confirmation or image dialog, kept so the preview handlers can dismiss it
        /// when a render fails.
        /// </summary>
        SimpleAlertDialog alertDialog;
        /// <summary>
        /// UTC time down to seven fractional-second digits. The full and compressed file names
        /// share it, and it also forms the uploaded file name with ".jpg".
        /// </summary>
        string imageFileStamp;
        string imageFilePath;
        string compressedImageFilePath;
        /// <summary>
        /// Controls whether the dialog's watermark controls can be used. useWatermark holds the
        /// current checkbox state and watermarkAlpha the seek bar value.
        /// </summary>
        bool watermarkAvailable;
        bool useWatermark;
        int watermarkAlpha;
        /// <summary>
        /// Position in noteThemes of the theme used for rendering; a spinner selection writes it.
        /// </summary>
        int selectedThemeIndex;
        ButtonTheme[] noteThemes;
        /// <summary>
        /// "1" means center and "2" means right; anything else, including the initial null, renders
        /// left-aligned.
        /// </summary>
        string textAlignment;
        /// <summary>
        /// Display height in pixels, refreshed in OnResume and used to size the preview.
        /// </summary>
        int screenHeight;
        /// <summary>
        /// Decoded prefix from the launching intent. It stays null when the extra is missing or is
        /// not valid Base64.
        /// </summary>
        string forText;

        /// <summary>
        /// Decodes the intent extra as Base64 of UTF-8 text. A malformed value is swallowed by the
        /// empty catch and leaves forText null, so the screen then behaves as if no prefix had been
        /// given.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            String encodedForText = this.Intent.GetStringExtra(AppMain.IntentMsgTextExtraKey);
            if (!String.IsNullOrEmpty(encodedForText))
            {
                try
                {
                    forText = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedForText));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Wires up the compose screen, so order matters here. InitializeTileData needs the theme
        /// resource ids, and the file paths need TempStoragePath. OnCreate must already have run so
        /// that forText is known when TvFor is filled.
        /// </summary>
        public void Init()
        {
            // SetFinishOnTouchOutside exists only from API level 11, so older devices skip the
            // call.
            if ((int)Build.VERSION.SdkInt >= 11)
            {
                this.SetFinishOnTouchOutside(false);
            }

            InitializeTileData();

            // The timestamp makes the file names distinct per screen instance, and the compressed
            // copy gets a "_c" suffix.
            imageFileStamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff");
            imageFilePath = System.IO.Path.Combine(TempStoragePath, imageFileStamp + ".jpg");
            compressedImageFilePath = System.IO.Path.Combine(TempStoragePath, imageFileStamp + "_c.jpg");

            // Initial counter text. EtMessage_TextChanged later replaces it with the bare
            // character count.
            TvChar.Text = "0 / 5000";

            if (!String.IsNullOrEmpty(forText))
            {
                TvFor.Text = forText.Trim();
            }
            else
            {
                // Without a prefix the label is removed from the layout rather than left empty.
                TvFor.Visibility = ViewStates.Gone;
            }

            EtMessage.Screen = this;
            EtMessage.TextChanged += EtMessage_TextChanged;
            // Done starts hidden. OnKeypadUp shows it, and OnKeypadDown or BtnDone_Click hide it
            // again.
            BtnDone.Visibility = ViewStates.Gone;
            BtnDone.Click += BtnDone_Click;

            BtnSendAsText.Click += BtnSendAsText_Click;
            BtnSendAsImage.Click += BtnSendAsImage_Click;

            BtnCancel.Visibility = ViewStates.Invisible;
        }
        protected override void OnResume()
        {
            base.OnResume();

            // Read on every resume so that the preview size computed in BtnSendAsImage_Click
            // follows the current display, for example after a rotation.
            screenHeight = this.WindowManager.DefaultDisplay.Height;
        }

        /// <summary>
        /// Locks the dialog controls while a render runs, so they cannot start another render. It
        /// does nothing when no image dialog is built.
        /// </summary>
        void DisableControls()
        {
            if (promptView != null)
            {
                spinner.Enabled = false;
                btnLeft.Enabled = false;
                btnCenter.Enabled = false;
                btnRight.Enabled = false;

                // The watermark controls are only toggled when a watermark is available; otherwise
                // BtnSendAsImage_Click keeps them locked.
                if (watermarkAvailable)
                {
                    chkWatermark.Enabled = false;
                    sbWatermark.Enabled = false;
                }
            }
        }

        void EnableControls()
        {
            if (promptView != null)
            {
                spinner.Enabled = true;
                btnLeft.Enabled = true;
                btnCenter.Enabled = true;
                btnRight.Enabled = true;

                if (watermarkAvailable)
                {
                    chkWatermark.Enabled = true;
                    // The seek bar follows the checkbox, so it stays disabled while the watermark
                    // is off.
                    sbWatermark.Enabled = useWatermark;
                }
            }
        }

        /// <summary>
        /// With any non-whitespace text the user must confirm leaving. Yes runs the base behaviour
        /// and No does nothing. Whitespace-only text leaves at once.
        /// </summary>
        public override void OnBackPressed()
        {
            if (EtMessage.Text.Trim().Length > 0)
            {
                alertDialog = new SimpleAlertDialog(this, SimpleAlertDlgThemeId, String.Empty, "Cancel composing message?", null);
                alertDialog
                 .SetPositiveButton("Yes", delegate (object sender, DialogClickEventArgs e)
                 {
                     // base.OnBackPressed inside the delegate runs the base behaviour, not this
                     // override, so the confirmation is not shown a second time.
                     base.OnBackPressed();
                 })
                 .SetNegativeButton("No", delegate (object sender, DialogClickEventArgs e) { });
                alertDialog.Display(false, null);
                return;
            }
            else
            {
                base.OnBackPressed();
            }
        }
        /// <summary>
        /// Builds the 17 render themes. The array index is the spinner position, and Label is the
        /// value saved as the preferred theme. Reordering or renaming entries therefore changes
        /// which theme a spinner item or a saved choice selects.
        /// </summary>
        void InitializeTileData()
        {
            noteThemes = new ButtonTheme[17];

            // BackgroundMode chooses how CreateMessageImage draws the background: 2 means a solid
            // BackgroundColor, 1 means a nine-patch resource, 3 means a tiled bitmap over
            // TipTileBorderColor, and any other value draws no background. BackgroundResId holds
            // the drawable resource id.
            noteThemes[0] = new ButtonTheme();
            noteThemes[0].BackgroundMode = 2;
            noteThemes[0].BackgroundColor = Color.White;
            noteThemes[0].Label = "Default";
            noteThemes[0].TextColor = Color.Gray;
            noteThemes[0].TopPadding = 15;
            noteThemes[0].RightPadding = 15;
            noteThemes[0].LeftPadding = 15;
            noteThemes[0].BottomPadding = 15;

            // A BackgroundMode left at its default here draws no solid fill, so the drawable id in
            // BackgroundResId is only used if BackgroundMode is 1 or 3.
            noteThemes[1] = new ButtonTheme();
            noteThemes[1].Label = "Yellow Note";
            noteThemes[1].BackgroundResId = ThemeYellowNoteResId;
            noteThemes[1].TextColor = this.Resources.GetColor(ThemeYellowNoteTxtClrId);
            noteThemes[1].TopPadding = 40;
            noteThemes[1].LeftPadding = 40;
            noteThemes[1].BottomPadding = 40;
            noteThemes[1].RightPadding = 40;

            noteThemes[2] = new ButtonTheme();
            noteThemes[2].Label = "Blue Note";
            noteThemes[2].BackgroundResId = ThemeBlueNoteResId;
            noteThemes[2].TextColor = this.Resources.GetColor(ThemeBlueNoteTxtClrId);
            noteThemes[2].LeftPadding = 40;
            noteThemes[2].TopPadding = 40;
            noteThemes[2].RightPadding = 40;
            noteThemes[2].BottomPadding = 40;

            noteThemes[3] = new ButtonTheme();
            noteThemes[3].Label = "Green Note";
            noteThemes[3].BackgroundResId = ThemeGreenNoteResId;
            noteThemes[3].TextColor = this.Resources.GetColor(ThemeGreenNoteTxtClrId);
            noteThemes[3].LeftPadding = 40;
            noteThemes[3].BottomPadding = 40;
            noteThemes[3].RightPadding = 40;
            noteThemes[3].TopPadding = 40;

            noteThemes[4] = new ButtonTheme();
            noteThemes[4].Label = "Classic Board";
            noteThemes[4].BackgroundResId = ThemeClassicBoardResId;
            noteThemes[4].TextColor = this.Resources.GetColor(ThemeClassicBoardTxtClrId);
            noteThemes[4].LeftPadding = 40;
            noteThemes[4].BottomPadding = 40;
            noteThemes[4].RightPadding = 40;
            noteThemes[4].TopPadding = 40;

            noteThemes[5] = new ButtonTheme();
            noteThemes[5].Label = "Black Board";
            noteThemes[5].BackgroundResId = ThemeBlackBoardResId;
            noteThemes[5].TextColor = Color.White;
            noteThemes[5].LeftPadding = 40;
            noteThemes[5].BottomPadding = 40;
            noteThemes[5].RightPadding = 40;
            noteThemes[5].TopPadding = 40;

            noteThemes[6] = new ButtonTheme();
            noteThemes[6].Label = "Green Board";
            noteThemes[6].BackgroundResId = ThemeGreenBoardResId;
            noteThemes[6].TextColor = Color.White;
            noteThemes[6].LeftPadding = 40;
            noteThemes[6].BottomPadding = 40;
            noteThemes[6].RightPadding = 40;
            noteThemes[6].TopPadding = 40;

            noteThemes[7] = new ButtonTheme();
            noteThemes[7].Label = "Cork Board";
            noteThemes[7].BackgroundMode = 3;
            noteThemes[7].BackgroundResId = ThemeCorkBoardResId;
            noteThemes[7].TextColor = this.Resources.GetColor(ThemeCorkBoardTxtClrId);
            noteThemes[7].LeftPadding = 40;
            noteThemes[7].BottomPadding = 40;
            noteThemes[7].RightPadding = 40;
            noteThemes[7].TopPadding = 40;

            noteThemes[8] = new ButtonTheme();
            noteThemes[8].Label = "Calm Ivory";
            noteThemes[8].BackgroundResId = ThemeCalmIvoryResId;
            noteThemes[8].TextColor = this.Resources.GetColor(ThemeCalmIvoryTxtClrId);
            noteThemes[8].LeftPadding = 40;
            noteThemes[8].BottomPadding = 40;
            noteThemes[8].RightPadding = 40;
            noteThemes[8].TopPadding = 40;

            noteThemes[9] = new ButtonTheme();
            noteThemes[9].Label = "Bright Blue";
            noteThemes[9].BackgroundResId = ThemeBrightBlueResId;
            noteThemes[9].TextColor = this.Resources.GetColor(ThemeBrightBlueTxtClrId);
            noteThemes[9].LeftPadding = 45;
            noteThemes[9].BottomPadding = 45;
            noteThemes[9].RightPadding = 45;
            noteThemes[9].TopPadding = 45;

            noteThemes[10] = new ButtonTheme();
            noteThemes[10].Label = "Vintage Tile";
            noteThemes[10].BackgroundResId = ThemeVintageResId;
            noteThemes[10].TextColor = this.Resources.GetColor(ThemeVintageTxtClrId);
            noteThemes[10].LeftPadding = 50;
            noteThemes[10].BottomPadding = 50;
            noteThemes[10].RightPadding = 50;
            noteThemes[10].TopPadding = 50;

            noteThemes[11] = new ButtonTheme();
            noteThemes[11].Label = "Angel Pink";
            noteThemes[11].BackgroundResId = ThemeAngelPinkResId;
            noteThemes[11].TextColor = this.Resources.GetColor(ThemeAngelPinkTxtClrId);
            noteThemes[11].LeftPadding = 40;
            noteThemes[11].BottomPadding = 40;
            noteThemes[11].RightPadding = 40;
            noteThemes[11].TopPadding = 40;

            noteThemes[12] = new ButtonTheme();
            noteThemes[12].Label = "Elegant Strips";
            noteThemes[12].BackgroundResId = ThemeElegantStripsResId;
            noteThemes[12].TextColor = this.Resources.GetColor(ThemeElegantStripsTxtClrId);
            noteThemes[12].LeftPadding = 35;
            noteThemes[12].BottomPadding = 35;
            noteThemes[12].RightPadding = 35;
            noteThemes[12].TopPadding = 35;

            noteThemes[13] = new ButtonTheme();
            noteThemes[13].Label = "Vibrant";
            noteThemes[13].BackgroundResId = ThemeVibrantResId;
            noteThemes[13].TextColor = this.Resources.GetColor(ThemeVibrantTxtClrId);
            noteThemes[13].LeftPadding = 40;
            noteThemes[13].BottomPadding = 40;
            noteThemes[13].RightPadding = 40;
            noteThemes[13].TopPadding = 40;

            noteThemes[14] = new ButtonTheme();
            noteThemes[14].Label = "Vivid";
            noteThemes[14].BackgroundResId = ThemeVividResId;
            noteThemes[14].TextColor = this.Resources.GetColor(ThemeVividTxtClrId);
            noteThemes[14].LeftPadding = 40;
            noteThemes[14].BottomPadding = 40;
            noteThemes[14].RightPadding = 40;
            noteThemes[14].TopPadding = 40;

            noteThemes[15] = new ButtonTheme();
            noteThemes[15].Label = "Brick Wall";
            noteThemes[15].BackgroundMode = 3;
            noteThemes[15].BackgroundResId = ThemeBrickWallResId;
            noteThemes[15].TextColor = this.Resources.GetColor(ThemeBrickWallTxtClrId);
            noteThemes[15].LeftPadding = 40;
            noteThemes[15].BottomPadding = 40;
            noteThemes[15].RightPadding = 40;
            noteThemes[15].TopPadding = 40;

            noteThemes[16] = new ButtonTheme();
            noteThemes[16].Label = "Red Leather";
            noteThemes[16].BackgroundMode = 3;
            noteThemes[16].BackgroundResId = ThemeRedLeatherResId;
            noteThemes[16].TextColor = this.Resources.GetColor(ThemeRedLeatherTxtClrId);
            noteThemes[16].LeftPadding = 40;
            noteThemes[16].BottomPadding = 40;
            noteThemes[16].RightPadding = 40;
            noteThemes[16].TopPadding = 40;
        }
        public void OnKeypadUp()
        {
            BtnDone.Visibility = ViewStates.Visible;
        }
        public void OnKeypadDown()
        {
            // Moving focus to OuterLayout takes it off the edit text.
            OuterLayout.RequestFocus();
            BtnDone.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Temporary images are removed whenever the screen stops, including after a successful
        /// send. Returning to the screen renders them again on the next dialog change, or on
        /// confirmation (OnSendImageConfirmed).
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            if (!String.IsNullOrEmpty(imageFilePath) && File.Exists(imageFilePath))
            {
                File.Delete(imageFilePath);
            }
            if (!String.IsNullOrEmpty(compressedImageFilePath) && File.Exists(compressedImageFilePath))
            {
                File.Delete(compressedImageFilePath);
            }
        }

        /// <summary>
        /// Drops the references to the current dialog and its views. It is passed to the image
        /// dialog's constructor, and OnSendImageConfirmed does the same clearing inline.
        /// </summary>
        void ClearDialog()
        {
            alertDialog = null;
            promptView = null;
        }

        /// <summary>
        /// Shows the progress bar, locks the controls and draws the message with the selected theme
        /// into imageFilePath. On failure it shows a toast, unlocks the controls and returns false,
        /// and every caller in the dialog then dismisses the dialog. On success it also writes a
        /// quality-80 copy to compressedImageFilePath. It returns true even when decoding that
        /// copy's source yields null.
        /// </summary>
        async Task<bool> RenderPreviewAsync()
        {
            pbProgress.Visibility = ViewStates.Visible;
            pbProgress.BringToFront();
            DisableControls();
            string text = EtMessage.Text;
            if (!String.IsNullOrEmpty(forText))
            {
                // The prefix is joined with no separator, just as in SendTextAsync.
                text = forText + text;
            }
            if (!CreateMessageImage(imageFilePath, text, useWatermark, noteThemes[selectedThemeIndex]))
            {
                Toast.MakeText(this, "Cannot create image from the message.", ToastLength.Short).Show();
                EnableControls();
                return false;
            }
            // Decodes the just-written JPEG only to re-save it as a quality-80 copy. The bitmap is
            // recycled and disposed right after.
            Bitmap bitmap = await Imaging.DecodeBitmapAsync(imageFilePath);
            if (bitmap != null)
            {
                Imaging.CompressBitmapToFileEx(bitmap, compressedImageFilePath, Bitmap.CompressFormat.Jpeg, 80);
                bitmap.Recycle();
                bitmap.Dispose();
            }
            // When this is called from OnSendImageConfirmed, promptView is already null, so the
            // preview and progress bar are skipped and the upload follows.
            if (promptView != null)
            {
                ivPreview.SetImageBitmap(await Android.Graphics.BitmapFactory.DecodeFileAsync(imageFilePath));
                ivPreview.Visibility = ViewStates.Visible;
                pbProgress.Visibility = ViewStates.Invisible;
            }
            EnableControls();
            return true;
        }

        /// <summary>
        /// Sends the text in two requests, and each must return 200 before the next starts. Any
        /// other code cancels the progress indicator, shows that code in a toast and returns false.
        /// Success finishes the activity.
        /// </summary>
        private async Task<bool> SendTextAsync()
        {
            PxtDroidCore.Application application = (PxtDroidCore.Application)this.Application;
            ApplicationState mainAppState = application.MainAppState;
            ProgressIndicator progressIndicator = new ProgressIndicator(this, 1, false, false, true, null);
            progressIndicator.Show("Preparing message...");
            InitPublicMsg initPublicMsg = new InitPublicMsg(mainAppState.ApiUrl, mainAppState.AppInternalVersion, mainAppState.InstCode);
            await initPublicMsg.ExecuteAsync(mainAppState.WebRequestSyncService.WebReq, true, 45);
            if (initPublicMsg.ResultCode != 200)
            {
                progressIndicator.Cancel();
                Toast.MakeText(this, string.Format("Cannot send message, error {0}.", initPublicMsg.ResultCode), ToastLength.Long).Show();
                return false;
            }
            progressIndicator.ResetMessage("Sending message...");
            SendPublicMsg sendPublicMsg = new SendPublicMsg(mainAppState.ApiUrl, mainAppState.AppInternalVersion, mainAppState.InstCode);
            // The header is the encrypted string "<sessionkey>|getuserid", built from the key the
            // first request returned.
            string key = string.Format("{0}|getuserid", initPublicMsg.Out.sessionkey);
            sendPublicMsg.In.msgHeader = Utils.EncryptSessionString(key);
            // "01" marks a text message; SendImageAsync sends "03" for an image.
            sendPublicMsg.In.msgType = "01";
            string text = EtMessage.Text;
            if (!String.IsNullOrEmpty(forText))
            {
                text = forText + text;
            }
            // The text travels as Base64 of its UTF-8 bytes, the same encoding OnCreate reverses
            // for the intent extra.
            sendPublicMsg.In.msgTextB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            await sendPublicMsg.ExecuteAsync(mainAppState.WebRequestSyncService.WebReq, true, 45);
            progressIndicator.Cancel();
            if (sendPublicMsg.ResultCode != 200)
            {
                Toast.MakeText(this, string.Format("Cannot send message, error {0}.", sendPublicMsg.ResultCode), ToastLength.Long).Show();
                return false;
            }
            // Uses the application context because Finish closes this activity immediately
            // afterwards.
            Toast.MakeText(this.Application, "Successfully sent.", ToastLength.Short).Show();
            this.Finish();
            return true;
        }

        /// <summary>
        /// Picks the image width and font size from the message length and line count, then lays
        /// out the text to get the height. It paints the theme background, draws the text and
        /// writes a quality-70 JPEG. It returns false if the bitmap cannot be created or the write
        /// fails. The usesWatermark argument is not read in this method.
        /// </summary>
        bool CreateMessageImage(string imgFilePath, string msg, bool usesWatermark, ButtonTheme theme)
        {
            int lineCount;
            int width;
            int fontSize;
            bool result;
            Layout.Alignment alignment;
            // With left-to-right text, AlignOpposite places lines against the right edge.
            if (this.textAlignment == "1")
            {
                alignment = Layout.Alignment.AlignCenter;
            }
            else if (this.textAlignment == "2")
            {
                alignment = Layout.Alignment.AlignOpposite;
            }
            else
            {
                alignment = Layout.Alignment.AlignNormal;
            }
            int length = msg.Length;
            // Counts the '\n' line breaks, which "\r\n" breaks also hold.
            lineCount = msg.Length - msg.Replace("\n", string.Empty).Length;
            // Each threshold that is passed by either length or line count adds 100 pixels and
            // subtracts 4 from the font size. For example, 250 characters with 3 line breaks pass
            // the first two thresholds and give width 600 and font size 32. The widest case is 800
            // with font size 24.
            width = 400;
            fontSize = 40;
            if (length > 100 || lineCount > 5)
            {
                width += 100;
                fontSize -= 4;
            }
            if (length > 200 || lineCount > 10)
            {
                width += 100;
                fontSize -= 4;
            }
            if (length > 300 || lineCount > 15)
            {
                width += 100;
                fontSize -= 4;
            }
            if (length > 400 || lineCount > 20)
            {
                width += 100;
                fontSize -= 4;
            }
            result = false;
            TextPaint textPaint = new TextPaint();
            textPaint.Color = theme.TextColor;
            textPaint.TextSize = fontSize;
            textPaint.TextAlign = Paint.Align.Left;
            textPaint.AntiAlias = true;
            // Lines wrap within the image width minus the theme's horizontal padding. The spacing
            // multiplier is 1 and each line gets 5 extra pixels.
            StaticLayout staticLayout = new StaticLayout(msg, textPaint, width - theme.HorizontalPadding(), alignment, 1f, 5f, true);
            // The height is the text height plus the vertical padding. Long messages therefore
            // produce tall images while the width stays at 800 or less.
            int height = staticLayout.Height + theme.VerticalPadding();
            // ARGB_8888 takes four bytes per pixel, so an 800 by 2000 image needs about 6.4 MB
            // before compression.
            Bitmap image = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            if (image != null)
            {
                using (Canvas canvas = new Canvas(image))
                {
                    // 160 is Android's baseline density.
                    canvas.Density = 160;
                    if (theme.BackgroundMode == 2)
                    {
                        canvas.DrawColor(theme.BackgroundColor);
                    }
                    else
                    {
                        if (theme.BackgroundMode == 1)
                        {
                            // The resource must be a nine-patch drawable, or the cast throws. The
                            // drawable is stretched over the whole image.
                            using (NinePatchDrawable ninePatchDrawable = (NinePatchDrawable)this.Resources.GetDrawable(theme.BackgroundResId))
                            {
                                ninePatchDrawable.SetBounds(0, 0, width, height);
                                ninePatchDrawable.Draw(canvas);
                            }
                        }
                        else
                        {
                            if (theme.BackgroundMode == 3)
                            {
                                // The whole image is first filled with the border color, and the
                                // tiles are then drawn 7 pixels in from every edge. For a 600 by
                                // 300 image the tiles cover x 7 to 593 and y 7 to 293.
                                canvas.DrawColor(this.TipTileBorderColor);
                                using (BitmapDrawable bitmapDrawable = (BitmapDrawable)this.Resources.GetDrawable(theme.BackgroundResId))
                                {
                                    bitmapDrawable.SetBounds(7, 7, width - 7, height - 7);
                                    // Repeat in both directions tiles the bitmap over the bounds
                                    // instead of stretching it.
                                    bitmapDrawable.SetTileModeXY(Shader.TileMode.Repeat, Shader.TileMode.Repeat);
                                    bitmapDrawable.Draw(canvas);
                                }
                            }
                        }
                    }
                    // Moves the origin to the padded corner. The vertical offset uses
                    // BottomPadding, which equals TopPadding in every theme built in
                    // InitializeTileData.
                    canvas.Translate(theme.LeftPadding, theme.BottomPadding);
                    staticLayout.Draw(canvas);
                    result = Imaging.CompressBitmapToFileEx(image, imgFilePath, Bitmap.CompressFormat.Jpeg, 70);
                }
            }
            // The bitmap, paint and layout are released on both the success and the failure path.
            if (image != null)
            {
                image.Dispose();
            }
            textPaint.Dispose();
            staticLayout.Dispose();
            return result;
        }

        /// <summary>
        /// Rejects files over the size limit before any request. Otherwise it uploads the image,
        /// opens a session and sends a message that points to the uploaded resource, each step
        /// requiring 200. Every failure cancels the progress indicator and shows the failing code.
        /// Success deletes both temporary files and finishes the activity.
        /// </summary>
        async Task<bool> SendImageAsync(string imgFileName, string imgFilePath)
        {
            bool result;
            FileInfo fileInfo = new FileInfo(imgFilePath);
            // 5242880 bytes is 5 × 1024 × 1024.
            if (fileInfo.Length > 5242880L)
            {
                Toast.MakeText(this, "Message file size exceeds 5 MB. It cannot be posted.", ToastLength.Long).Show();
                result = false;
            }
            else
            {
                PxtDroidCore.Application application = (PxtDroidCore.Application)this.Application;
                ApplicationState mainAppState = application.MainAppState;
                ProgressIndicator progressIndicator = new ProgressIndicator(this, 1, false, false, true, null);
                progressIndicator.Show("Uploading image...");
                CreateMsgResource createMsgResource = new CreateMsgResource(mainAppState.ApiUrl, mainAppState.AppInternalVersion, mainAppState.InstCode);
                // The whole file is read into memory and Base64-encoded, which grows it by a
                // third; a 3 MB file becomes a 4 MB string.
                createMsgResource.In.b64Data = Convert.ToBase64String(File.ReadAllBytes(imgFilePath));
                await createMsgResource.ExecuteAsync(mainAppState.WebRequestSyncService.WebReq, true, 45);
                // The upload counts as done only with code 200 and a non-empty postresname,
                // because that name is the resource id the send refers to.
                if (createMsgResource.ResultCode == 200 && !string.IsNullOrEmpty(createMsgResource.Out.postresname))
                {
                    progressIndicator.ResetMessage("Preparing message...");
                    InitPublicMsg initPublicMsg = new InitPublicMsg(mainAppState.ApiUrl, mainAppState.AppInternalVersion, mainAppState.InstCode);
                    await initPublicMsg.ExecuteAsync(mainAppState.WebRequestSyncService.WebReq, true, 45);
                    if (initPublicMsg.ResultCode == 200)
                    {
                        progressIndicator.ResetMessage("Sending message...");
                        string key = string.Format("{0}|getuserid", initPublicMsg.Out.sessionkey);
                        SendPublicMsg sendPublicMsg = new SendPublicMsg(mainAppState.ApiUrl, mainAppState.AppInternalVersion, mainAppState.InstCode);
                        sendPublicMsg.In.msgHeader = Utils.EncryptSessionString(key);
                        sendPublicMsg.In.msgType = "03";
                        sendPublicMsg.In.msgResId = createMsgResource.Out.postresname;
                        sendPublicMsg.In.msgResName = imgFileName;
                        // The size is sent in the text form Utils.GetFileSizeInWord produces, not
                        // as a byte count.
                        sendPublicMsg.In.msgResSize = Utils.GetFileSizeInWord(fileInfo.Length);
                        // An image message carries no text body.
                        sendPublicMsg.In.msgTextB64 = "";
                        await sendPublicMsg.ExecuteAsync(mainAppState.WebRequestSyncService.WebReq, true, 45);
                        progressIndicator.Cancel();
                        if (sendPublicMsg.ResultCode == 200)
                        {
                            // OnStop also removes these files, so deleting them here only frees
                            // the space sooner.
                            if (File.Exists(imgFilePath))
                            {
                                File.Delete(imgFilePath);
                            }
                            if (File.Exists(this.compressedImageFilePath))
                            {
                                File.Delete(this.compressedImageFilePath);
                            }
                            Toast.MakeText(this.Application, "Successfully sent.", ToastLength.Short).Show();
                            this.Finish();
                            result = true;
                        }
                        else
                        {
                            Toast.MakeText(this, string.Format("Cannot send message, error {0}.", sendPublicMsg.ResultCode), ToastLength.Long).Show();
                            result = false;
                        }
                    }
                    else
                    {
                        progressIndicator.Cancel();
                        Toast.MakeText(this, string.Format("Cannot send message, error {0}.", initPublicMsg.ResultCode), ToastLength.Long).Show();
                        result = false;
                    }
                }
                else
                {
                    progressIndicator.Cancel();
                    Toast.MakeText(this, string.Format("Cannot send message, error {0}.", createMsgResource.ResultCode), ToastLength.Long).Show();
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// The counter shows the untrimmed length. Colors and buttons change only when the count
        /// crosses the limit, because each branch first checks BtnSendAsText.Enabled. For example,
        /// 5000 characters are still allowed and 5001 disables both send buttons.
        /// </summary>
        void EtMessage_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            this.TvChar.Text = EtMessage.Text.Length.ToString();
            if (EtMessage.Text.Length > 5000)
            {
                if (this.BtnSendAsText.Enabled)
                {
                    this.TvChar.SetTextColor(Color.Red);
                    this.TvTotal.SetTextColor(Color.Red);
                    this.BtnSendAsText.Enabled = false;
                    this.BtnSendAsImage.Enabled = false;
                }
            }
            else
            {
                if (!this.BtnSendAsText.Enabled)
                {
                    this.TvChar.SetTextColor(Color.Gray);
                    this.TvTotal.SetTextColor(Color.Gray);
                    this.BtnSendAsText.Enabled = true;
                    this.BtnSendAsImage.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Hides the soft keyboard and moves focus off the edit text, leaving the screen in the
        /// same state as OnKeypadDown.
        /// </summary>
        void BtnDone_Click(object sender, EventArgs e)
        {
            InputMethodManager imm = (InputMethodManager)GetSystemService(InputMethodService);
            imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);
            this.OuterLayout.RequestFocus();
            this.BtnDone.Visibility = ViewStates.Gone;
        }
        /// <summary>
        /// Text that is empty after trimming is ignored without any message. Otherwise the keyboard
        /// is hidden and a Yes/No confirmation leads to SendTextAsync.
        /// </summary>
        void BtnSendAsText_Click(object sender, EventArgs e)
        {
            string s = EtMessage.Text.Trim();
            if (String.IsNullOrEmpty(s))
            {
                return;
            }
            InputMethodManager imm = (InputMethodManager)GetSystemService(InputMethodService);
            imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);
            alertDialog = new SimpleAlertDialog(this, SimpleAlertDlgThemeId, String.Empty, "Send message?", null);
            alertDialog
             .SetPositiveButton("Yes", OnSendTextConfirmed)
             .SetNegativeButton("No", OnSendTextCancelled);
            alertDialog.Display(true, null);
        }

        async void OnSendTextConfirmed(object sender, DialogClickEventArgs e)
        {
            // The dialog reference is cleared before sending so that it no longer points at the
            // closed dialog.
            alertDialog = null;
            await SendTextAsync();
        }

        void OnSendTextCancelled(object sender, DialogClickEventArgs e)
        {
            alertDialog = null;
        }

        /// <summary>
        /// Builds the image dialog from scratch on every tap: it inflates the prompt, finds its
        /// views, restores the watermark and theme settings and sets up the alignment buttons. OK
        /// leads to OnSendImageConfirmed, and Cancel leads to ClearDialog.
        /// </summary>
        void BtnSendAsImage_Click(object sender, EventArgs e)
        {
            String s = EtMessage.Text.Trim();
            if (String.IsNullOrEmpty(s))
            {
                return;
            }

            InputMethodManager imm = (InputMethodManager)GetSystemService(InputMethodService);
            imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);
            alertDialog = new SimpleAlertDialog(this, SimpleAlertDlgThemeId, String.Empty, "Send as image?", ClearDialog);
            alertDialog.SetPositiveButton("OK", OnSendImageConfirmed);
            alertDialog.SetNegativeButton("Cancel", OnSendImageCancelled);

            var layoutInflater = LayoutInflater.From(this);
            promptView = layoutInflater.Inflate(PromptViewResId, null);
            pbProgress = promptView.FindViewById<ProgressBar>(PbProgressResId);
            // The progress bar shows and the preview stays hidden until the first render finishes.
            pbProgress.Visibility = ViewStates.Visible;
            ivPreview = promptView.FindViewById<ImageView>(PreviewImageResId);
            ivPreview.Visibility = ViewStates.Invisible;

            // The preview is a square of 30% of the screen height, clamped to 100–400 pixels. For
            // example, a height of 1920 gives 576, which is clamped to 400, and a height of 300
            // gives 90, which becomes 100.
            int previewImageWidthHeight = 30 * screenHeight / 100;
            if (previewImageWidthHeight < 100)
            {
                previewImageWidthHeight = 100;
            }
            else if (previewImageWidthHeight > 400)
            {
                previewImageWidthHeight = 400;
            }

            ivPreview.LayoutParameters = new FrameLayout.LayoutParams(previewImageWidthHeight, previewImageWidthHeight);
            chkWatermark = promptView.FindViewById<CheckBox>(ChkWatermarkResId);
            // The chained assignment runs right to left, so useWatermark, Checked and Enabled all
            // take watermarkAvailable. Each opening therefore resets the watermark choice.
            chkWatermark.Enabled = chkWatermark.Checked = useWatermark = watermarkAvailable;
            sbWatermark = promptView.FindViewById<SeekBar>(SbWatermarkResId);
            // Restores the alpha chosen earlier in this screen instance.
            sbWatermark.Progress = watermarkAlpha;
            if (chkWatermark.Enabled)
            {
                // The handlers are attached only when the watermark can be used, so locked
                // controls never trigger renders.
                chkWatermark.CheckedChange += ChkWatermark_CheckedChange;
                sbWatermark.StopTrackingTouch += SbWatermark_StopTrackingTouch;
            }
            else
            {
                chkWatermark.Clickable = false;
                sbWatermark.Enabled = false;
                sbWatermark.Clickable = false;
                // Without a watermark the whole row is hidden, and its click handler shows an
                // explanatory toast.
                llWatermark = promptView.FindViewById<LinearLayout>(LlWatermarkResId);
                llWatermark.Visibility = ViewStates.Gone;
                llWatermark.Clickable = true;
                llWatermark.Click += LlWatermark_Click;
            }

            this.spinner = promptView.FindViewById<Spinner>(SpinnerResId);
            this.adapter = ArrayAdapter.CreateFromResource(this, AdapterDataResId, AdapterViewResId);
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            this.spinner.Adapter = adapter;
            // Theme 1 is the default. A saved label that matches no theme also leaves index 1.
            this.selectedThemeIndex = 1;
            // Reads the label that OnSendImageConfirmed saves under the same two keys; when
            // nothing is stored the default keeps the index unchanged.
            String sPrefTileStyle = PlatformUtils.GetStringPreference("70nQW90nia10JZ6AKvDE", "i2EtDB7pfUXExsV1qU9l", String.Empty);
            if (!String.IsNullOrEmpty(sPrefTileStyle))
            {
                for (int i = 0; i < noteThemes.Length; i++)
                {
                    if (noteThemes[i].Label == sPrefTileStyle)
                    {
                        this.selectedThemeIndex = i;
                        break;
                    }
                }
            }
            this.spinner.SetSelection(this.selectedThemeIndex);
            this.spinner.ItemSelected += Spinner_ItemSelected;

            // Only the left button is tinted here, which matches the left alignment that a null
            // textAlignment renders.
            this.btnLeft = promptView.FindViewById<ImageButton>(LeftBtnResId);
            this.btnLeft.SetColorFilter(BtnColor);
            this.btnLeft.Click += BtnLeft_Click;

            this.btnCenter = promptView.FindViewById<ImageButton>(CenterBtnResId);
            this.btnCenter.Click += BtnCenter_Click;

            this.btnRight = promptView.FindViewById<ImageButton>(RightBtnResId);
            this.btnRight.Click += BtnRight_Click;

            alertDialog.Display(true, promptView);
        }

        /// <summary>
        /// Clears the dialog references, saves the chosen theme label and, only while the watermark
        /// is on, the alpha value, then uploads. Because promptView is already null, any render
        /// done here skips the preview update.
        /// </summary>
        async void OnSendImageConfirmed(object sender, DialogClickEventArgs e)
        {
            alertDialog = null;
            promptView = null;
            PlatformUtils.SetStringPreference("70nQW90nia10JZ6AKvDE", "i2EtDB7pfUXExsV1qU9l", noteThemes[selectedThemeIndex].Label);
            if (useWatermark)
            {
                PlatformUtils.SetIntPreference("70nQW90nia10JZ6AKvDE", "JuLbXJTyXJHCXYt37ohs", this.watermarkAlpha);
            }
            // The upload uses imageFilePath, which the last successful preview render wrote. When
            // no render has written it yet, or OnStop removed it, it is rendered here first.
            if (!File.Exists(imageFilePath) && !await RenderPreviewAsync())
                return;
            // The upload name is the timestamp plus ".jpg". The file sent is imageFilePath, not
            // the "_c" copy.
            await SendImageAsync(imageFileStamp + ".jpg", imageFilePath);
        }

        void OnSendImageCancelled(object sender, DialogClickEventArgs e)
        {
            ClearDialog();
        }

        /// <summary>
        /// The seek bar is enabled together with the checkbox before the new render starts.
        /// </summary>
        async void ChkWatermark_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            useWatermark = e.IsChecked;
            sbWatermark.Enabled = useWatermark;
            if (!await RenderPreviewAsync())
            {
                alertDialog.Dismiss();
            }
        }

        async void SbWatermark_StopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs e)
        {
            // Runs only when the thumb is released, so dragging does not render at every step.
            watermarkAlpha = e.SeekBar.Progress;
            if (!await RenderPreviewAsync())
            {
                alertDialog.Dismiss();
            }
        }

        void LlWatermark_Click(object sender, EventArgs e)
        {
            // The toast is centered on the screen rather than placed at the default bottom
            // position.
            Toast toast = Toast.MakeText(this, "* Watermark can be turned off. Vend offers \"3P Watermark Setting\" to help anyone who wants to turn watermark off and keep receiving free tip codes. Tap the Setting button on Zaltavio.PXT.Tips program to learn the details.", ToastLength.Short);
            toast.SetGravity(GravityFlags.Center, 0, 0);
            toast.Show();
        }

        async void Spinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // The spinner position is used directly as the noteThemes index.
            this.selectedThemeIndex = e.Position;
            if (!await RenderPreviewAsync())
            {
                alertDialog.Dismiss();
            }
        }

        /// <summary>
        /// Each alignment button sets its code, tints itself and clears the other two, then
        /// re-renders. A failed render dismisses the dialog.
        /// </summary>
        async void BtnLeft_Click(object sender, EventArgs e)
        {
            this.textAlignment = "0";
            this.btnLeft.SetColorFilter(BtnColor);
            this.btnCenter.SetColorFilter(null);
            this.btnRight.SetColorFilter(null);
            if (!await RenderPreviewAsync())
            {
                alertDialog.Dismiss();
            }
        }

        async void BtnCenter_Click(object sender, EventArgs e)
        {
            this.textAlignment = "1";
            this.btnCenter.SetColorFilter(BtnColor);
            this.btnLeft.SetColorFilter(null);
            this.btnRight.SetColorFilter(null);
            if (!await RenderPreviewAsync())
            {
                alertDialog.Dismiss();
            }
        }

        async void BtnRight_Click(object sender, EventArgs e)
        {
            this.textAlignment = "2";
            this.btnRight.SetColorFilter(BtnColor);
            this.btnLeft.SetColorFilter(null);
            this.btnCenter.SetColorFilter(null);
            if (!await RenderPreviewAsync())
            {
                alertDialog.Dismiss();
            }
        }
    }
}
