namespace Ui.Styling
{
    class ButtonTheme
    {
        /// <summary>
        /// No range is enforced; zero or negative values are stored as given.
        /// </summary>
        private int borderWidth;
        public int BorderWidth
        {
            get { return this.borderWidth; }
            set { this.borderWidth = value; }
        }

        private string label;
        public string Label
        {
            get { return this.label; }
            set { this.label = value; }
        }

        private int topMargin;
        public int TopMargin
        {
            get { return this.topMargin; }
            set { this.topMargin = value; }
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

        private Android.Graphics.Color borderColor;
        public Android.Graphics.Color BorderColor
        {
            get { return this.borderColor; }
            set { this.borderColor = value; }
        }

        private Android.Graphics.Color backgroundColor;
        public Android.Graphics.Color BackgroundColor
        {
            get { return this.backgroundColor; }
            set { this.backgroundColor = value; }
        }
        /// <summary>
        /// Only BorderWidth gets a start value, 1; the paddings and margin start at 0, Label at
        /// null, and both colours at the default Color struct.
        /// </summary>
        public ButtonTheme()
        {
            this.BorderWidth = 1;
        }

        /// <summary>
        /// Sums the two side paddings, so left 8 and right 12 give 20. The int sum can overflow for
        /// extreme values and is not checked.
        /// </summary>
        public int HorizontalPadding()
        {
            return this.LeftPadding + this.RightPadding;
        }
        /// <summary>
        /// Sums only BottomPadding and TopPadding; TopMargin is kept apart and is not counted.
        /// Example: top 4, bottom 6 gives 10.
        /// </summary>
        public int VerticalPadding()
        {
            return this.BottomPadding + this.TopPadding;
        }
    }
}
