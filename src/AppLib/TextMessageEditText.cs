/*
 * An EditText that calls its Screen's OnKeypadUp when it gains focus and OnKeypadDown when Back
 * reaches it; until a screen assigns Screen, neither call is made.
 */
using Android.Content;
using Android.Views;
using Android.Widget;

namespace AppLib
{
    /// <summary>The message box of TextMessageBase: tells its screen when the keyboard opens and closes.</summary>
    public class TextMessageEditText : EditText
    {
        public TextMessageBase Screen { get; set; }

        public TextMessageEditText(Context context) : base(context)
        {
        }

        protected override void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Android.Graphics.Rect previouslyFocusedRect)
        {
            base.OnFocusChanged(gainFocus, direction, previouslyFocusedRect);
            if (gainFocus && Screen != null)
                Screen.OnKeypadUp();
        }

        public override bool OnKeyPreIme(Keycode keyCode, KeyEvent e)
        {
            // OnKeyPreIme sees Back before the keyboard handles it, so the screen learns of the
            // close while the keyboard is still up; the key is still passed on, so the keyboard
            // closes as usual.
            if (keyCode == Keycode.Back && Screen != null)
                Screen.OnKeypadDown();
            return base.OnKeyPreIme(keyCode, e);
        }
    }
}
