/*
 * Holds the settings for styling a button: a mode number, a label, a background resource id, four
 * paddings, and text and background colours. Each is a plain get/set property with no checks. Two
 * helpers add the paddings in pairs, so callers get the total horizontal or vertical space without
 * summing the sides themselves.
 */
namespace Ui.Styling
{
    class ButtonTheme
    {
        /// <summary>
        /// No value is checked on set, so any int, including a negative one, is stored as given;
        /// only the constructor puts 1 here.
        /// </summary>
        private int backgroundMode;
        public int BackgroundMode
        {
            get { return this.backgroundMode; }
            set { this.backgroundMode = value; }
        }

        /// <summary>
        /// Stays null until a caller assigns it, since nothing else sets it.
        /// </summary>
        private string label;
        public string Label
        {
            get { return this.label; }
            set { this.label = value; }
        }

        private int backgroundResId;
        public int BackgroundResId
        {
            get { return this.backgroundResId; }
            set { this.backgroundResId = value; }
        }

        private int leftPadding;
        public int LeftPadding
        {
            get { return this.leftPadding; }
            set { this.leftPadding = value; }
        }

        private int bottomPadding;
        public int BottomPadding
        {
            get { return this.bottomPadding; }
            set { this.bottomPadding = value; }
        }

        private int rightPadding;
        public int RightPadding
        {
            get { return this.rightPadding; }
            set { this.rightPadding = value; }
        }

        private int topPadding;
        public int TopPadding
        {
            get { return this.topPadding; }
            set { this.topPadding = value; }
        }

        private Android.Graphics.Color textColor;
        public Android.Graphics.Color TextColor
        {
            get { return this.textColor; }
            set { this.textColor = value; }
        }

        private Android.Graphics.Color backgroundColor;
        public Android.Graphics.Color BackgroundColor
        {
            get { return this.backgroundColor; }
            set { this.backgroundColor = value; }
        }
        /// <summary>
        /// Only BackgroundMode gets a start value, 1; the paddings and the resource id start at 0,
        /// Label at null, and both colours at the default Color struct.
        /// </summary>
        public ButtonTheme()
        {
            this.BackgroundMode = 1;
        }

        /// <summary>
        /// Sums only LeftPadding and RightPadding; for example, left 3 and right 5 give 8, and
        /// negative paddings are added as they are.
        /// </summary>
        public int HorizontalPadding()
        {
            return this.LeftPadding + this.RightPadding;
        }
        /// <summary>
        /// Sums only BottomPadding and TopPadding.
        /// Example: top 4, bottom 6 gives 10.
        /// </summary>
        public int VerticalPadding()
        {
            return this.BottomPadding + this.TopPadding;
        }
    }
}
