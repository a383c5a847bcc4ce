/*
 * Four thin activities that give the app's layouts and resource ids to screens whose behaviour
 * comes from DocViewerBase, TextMessageBase, GalleryPhotoMessageBase and FileMessageBase. Each
 * OnCreate calls base.OnCreate first, then sets its views and ids, and calls InitViewer or Init
 * last, after every property the base may read is filled in. DocViewerActivity and
 * TextMessageActivity inflate their own layouts; the gallery photo and file screens set no content
 * view here.
 */
using Android.OS;
using Android.Webkit;
using Android.Widget;
using AppLib;

namespace App
{
    public class DocViewerActivity : DocViewerBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.doc_viewer);
            // WebView must be set before InitViewer runs on the next line.
            WebView = FindViewById<WebView>(Resource.Id.doc_webview);
            InitViewer();
        }
    }

    public class TextMessageActivity : TextMessageBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.text_message);
            OuterLayout = FindViewById<LinearLayout>(Resource.Id.outer_layout);
            // The et_message view in text_message must be a TextMessageEditText for this typed
            // lookup to return it.
            EtMessage = FindViewById<TextMessageEditText>(Resource.Id.et_message);
            BtnDone = FindViewById<Button>(Resource.Id.btn_done);
            TvChar = FindViewById<TextView>(Resource.Id.tv_char);
            TvTotal = FindViewById<TextView>(Resource.Id.tv_total);
            TvFor = FindViewById<TextView>(Resource.Id.tv_for);
            BtnSendAsText = FindViewById<Button>(Resource.Id.btn_send_text);
            BtnSendAsImage = FindViewById<Button>(Resource.Id.btn_send_image);
            BtnCancel = FindViewById<Button>(Resource.Id.btn_cancel);

            // From here to RightBtnResId only ids are stored; none of them is looked up as a view
            // in this method.
            PromptViewResId = Resource.Layout.image_prompt;
            PbProgressResId = Resource.Id.pb_progress;
            PreviewImageResId = Resource.Id.iv_preview;
            ChkWatermarkResId = Resource.Id.chk_watermark;
            SbWatermarkResId = Resource.Id.sb_watermark;
            LlWatermarkResId = Resource.Id.ll_watermark;
            SpinnerResId = Resource.Id.sp_theme;
            // The array and the row layout are passed by id, alongside SpinnerResId.
            AdapterDataResId = Resource.Array.note_themes;
            AdapterViewResId = Resource.Layout.spinner_item;
            LeftBtnResId = Resource.Id.btn_left;
            CenterBtnResId = Resource.Id.btn_center;
            RightBtnResId = Resource.Id.btn_right;
            // BtnColor and TipTileBorderColor hold resolved colour values, unlike the ...ResId
            // properties, which hold ids.
            BtnColor = Resources.GetColor(Resource.Color.align_button_selected);
            TipTileBorderColor = Resources.GetColor(Resource.Color.tile_border);
            // In SimpleAlertDialog.Display, any theme id of zero or less selects the builder
            // without a theme.
            SimpleAlertDlgThemeId = -1;

            // Each note theme pairs a background drawable with a text colour id. Black Board and
            // Green Board get no TxtClrId here, so for those two the base class's own value
            // stands.
            ThemeYellowNoteResId = Resource.Drawable.note_yellow;
            ThemeYellowNoteTxtClrId = Resource.Color.note_yellow_text;
            ThemeBlueNoteResId = Resource.Drawable.note_blue;
            ThemeBlueNoteTxtClrId = Resource.Color.note_blue_text;
            ThemeGreenNoteResId = Resource.Drawable.note_green;
            ThemeGreenNoteTxtClrId = Resource.Color.note_green_text;
            ThemeClassicBoardResId = Resource.Drawable.note_classic_board;
            ThemeClassicBoardTxtClrId = Resource.Color.note_classic_board_text;
            ThemeBlackBoardResId = Resource.Drawable.note_black_board;
            ThemeGreenBoardResId = Resource.Drawable.note_green_board;
            ThemeCorkBoardResId = Resource.Drawable.note_cork_board;
            ThemeCorkBoardTxtClrId = Resource.Color.note_cork_board_text;
            ThemeCalmIvoryResId = Resource.Drawable.note_calm_ivory;
            ThemeCalmIvoryTxtClrId = Resource.Color.note_calm_ivory_text;
            ThemeBrightBlueResId = Resource.Drawable.note_bright_blue;
            ThemeBrightBlueTxtClrId = Resource.Color.note_bright_blue_text;
            ThemeVintageResId = Resource.Drawable.note_vintage;
            ThemeVintageTxtClrId = Resource.Color.note_vintage_text;
            ThemeAngelPinkResId = Resource.Drawable.note_angel_pink;
            ThemeAngelPinkTxtClrId = Resource.Color.note_angel_pink_text;
            ThemeElegantStripsResId = Resource.Drawable.note_elegant_strips;
            ThemeElegantStripsTxtClrId = Resource.Color.note_elegant_strips_text;
            ThemeVibrantResId = Resource.Drawable.note_vibrant;
            ThemeVibrantTxtClrId = Resource.Color.note_vibrant_text;
            ThemeVividResId = Resource.Drawable.note_vivid;
            ThemeVividTxtClrId = Resource.Color.note_vivid_text;
            ThemeBrickWallResId = Resource.Drawable.note_brick_wall;
            ThemeBrickWallTxtClrId = Resource.Color.note_brick_wall_text;
            ThemeRedLeatherResId = Resource.Drawable.note_red_leather;
            ThemeRedLeatherTxtClrId = Resource.Color.note_red_leather_text;

            // The cast throws InvalidCastException unless the app's Application object derives
            // from PxtDroidCore.Application.
            TempStoragePath = ((PxtDroidCore.Application)Application).MainAppState.TempStoragePath;
            Init();
        }
    }

    public class GalleryPhotoMessageActivity : GalleryPhotoMessageBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The gallery screen needs only its prompt layout and the image view inside it before
            // Init.
            ImagePostPromptResId = Resource.Layout.gallery_photo_prompt;
            ImgPromptResId = Resource.Id.iv_prompt;
            Init();
        }
    }

    public class FileMessageActivity : FileMessageBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // FileMessageBase receives no ids from this app; Init follows base.OnCreate directly.
            Init();
        }
    }
}
