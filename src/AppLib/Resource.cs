// Resource ids of the app's resources in src/Resources, as Xamarin's Resource.designer.cs holds them.
namespace AppLib
{
    public partial class Resource
    {
        public partial class Array
        {
            /// <summary>
            /// Each id is a const, so C# copies its value into every assembly compiled against this
            /// class; after changing an id, those callers must be rebuilt too. note_themes is the
            /// only array; TextMessageActivity passes it to its base as AdapterDataResId.
            /// </summary>
            public const int note_themes = 0x7f010000;
        }

        public partial class Color
        {
            /// <summary>
            /// Text colour ids for the note themes. TextMessageActivity pairs each one with the
            /// drawable of the same name. There are fourteen because the black board and green
            /// board themes have none.
            /// </summary>
            public const int note_yellow_text = 0x7f020000;
            public const int note_blue_text = 0x7f020001;
            public const int note_green_text = 0x7f020002;
            public const int note_classic_board_text = 0x7f020003;
            public const int note_cork_board_text = 0x7f020004;
            public const int note_calm_ivory_text = 0x7f020005;
            public const int note_bright_blue_text = 0x7f020006;
            public const int note_vintage_text = 0x7f020007;
            public const int note_angel_pink_text = 0x7f020008;
            public const int note_elegant_strips_text = 0x7f020009;
            public const int note_vibrant_text = 0x7f02000a;
            public const int note_vivid_text = 0x7f02000b;
            public const int note_brick_wall_text = 0x7f02000c;
            public const int note_red_leather_text = 0x7f02000d;
            /// <summary>
            /// These two are read through Resources.GetColor in TextMessageActivity and stored as
            /// BtnColor and TipTileBorderColor.
            /// </summary>
            public const int align_button_selected = 0x7f02000e;
            public const int tile_border = 0x7f02000f;
        }

        public partial class Drawable
        {
            /// <summary>
            /// Sixteen note theme backgrounds in alphabetical order, which differs from Color's
            /// order, so pair them by name, not by position.
            /// </summary>
            public const int note_angel_pink = 0x7f030000;
            public const int note_black_board = 0x7f030001;
            public const int note_blue = 0x7f030002;
            public const int note_brick_wall = 0x7f030003;
            public const int note_bright_blue = 0x7f030004;
            public const int note_calm_ivory = 0x7f030005;
            public const int note_classic_board = 0x7f030006;
            public const int note_cork_board = 0x7f030007;
            public const int note_elegant_strips = 0x7f030008;
            public const int note_green = 0x7f030009;
            public const int note_green_board = 0x7f03000a;
            public const int note_red_leather = 0x7f03000b;
            public const int note_vibrant = 0x7f03000c;
            public const int note_vintage = 0x7f03000d;
            public const int note_vivid = 0x7f03000e;
            public const int note_yellow = 0x7f03000f;
        }

        public partial class Id
        {
            /// <summary>
            /// View ids in alphabetical order. main_layout and main_webview belong to MainActivity,
            /// web_layout and web_webview to WebActivity, doc_webview to DocViewerActivity, and
            /// iv_prompt to the gallery prompt; the rest belong to the text message screen and its
            /// image prompt.
            /// </summary>
            public const int btn_cancel = 0x7f040000;
            public const int btn_center = 0x7f040001;
            public const int btn_done = 0x7f040002;
            public const int btn_left = 0x7f040003;
            public const int btn_right = 0x7f040004;
            public const int btn_send_image = 0x7f040005;
            public const int btn_send_text = 0x7f040006;
            public const int chk_watermark = 0x7f040007;
            public const int doc_webview = 0x7f040008;
            public const int et_message = 0x7f040009;
            public const int iv_preview = 0x7f04000a;
            public const int iv_prompt = 0x7f04000b;
            public const int ll_watermark = 0x7f04000c;
            public const int main_layout = 0x7f04000d;
            public const int main_webview = 0x7f04000e;
            public const int outer_layout = 0x7f04000f;
            public const int pb_progress = 0x7f040010;
            public const int sb_watermark = 0x7f040011;
            public const int sp_theme = 0x7f040012;
            public const int tv_char = 0x7f040013;
            public const int tv_for = 0x7f040014;
            public const int tv_total = 0x7f040015;
            public const int web_layout = 0x7f040016;
            public const int web_webview = 0x7f040017;
        }

        public partial class Layout
        {
            /// <summary>
            /// main, web, doc_viewer and text_message are set as content views by their activities;
            /// image_prompt, gallery_photo_prompt and spinner_item are passed to base classes by id
            /// only.
            /// </summary>
            public const int doc_viewer = 0x7f050000;
            public const int gallery_photo_prompt = 0x7f050001;
            public const int image_prompt = 0x7f050002;
            public const int main = 0x7f050003;
            public const int spinner_item = 0x7f050004;
            public const int text_message = 0x7f050005;
            public const int web = 0x7f050006;
        }

        public partial class String
        {
            /// <summary>
            /// String ids. Among the activities here, only WebActivity reads one:
            /// str_page_load_error, formatted with the URL that failed to load.
            /// </summary>
            public const int app_name = 0x7f060000;
            public const int str_ok = 0x7f060001;
            public const int str_cancel = 0x7f060002;
            public const int str_permission_required = 0x7f060003;
            public const int str_read_external_storage_denied = 0x7f060004;
            public const int str_select_image_to_send = 0x7f060005;
            public const int str_send_img_msg_invalid_img_fili = 0x7f060006;
            public const int str_send_img_msg_invalid_img_filen = 0x7f060007;
            public const int str_send_img_msg_unable_get_img_path = 0x7f060008;
            public const int str_progress_task_importing_img = 0x7f060009;
            public const int str_send_photo_message = 0x7f06000a;
            public const int str_send_img_msg_img_size_too_big = 0x7f06000b;
            public const int str_sending_file = 0x7f06000c;
            public const int str_invalid_server_response_num = 0x7f06000d;
            public const int str_sending_photo_message = 0x7f06000e;
            public const int str_sending_message = 0x7f06000f;
            public const int str_photo_message_sent = 0x7f060010;
            public const int str_page_load_error = 0x7f060011;
        }

        public partial class Xml
        {
            public const int config = 0x7f070000;
        }
    }
}
