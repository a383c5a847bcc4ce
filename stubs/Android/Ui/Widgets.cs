// Stand-in for Android.Widget (Mono.Android), all but Toast: layouts, text views and edit texts, buttons, image views,
// progress and seek bars, check boxes, and the spinner with its array adapter read from the app's resources.
using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public class FrameLayout : ViewGroup
    {
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }

        public FrameLayout(Context context) : base(context) { }
    }

    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }

        /// <summary>Setting the text (as typing does) raises TextChanged.</summary>
        public string Text
        {
            get => text;
            set
            {
                text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs(text));
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        internal Color TextColor = Color.Black;

        public void SetTextColor(Color color) => TextColor = color;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }

        bool isChecked;

        public CompoundButton(Context context) : base(context) { }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        /// <summary>A tap toggles the check, then raises Click.</summary>
        public override void PerformClick()
        {
            if (Enabled) Checked = !Checked;
            base.PerformClick();
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        internal Bitmap Image;
        internal Color? Tint;

        public ImageView(Context context) : base(context) { }

        public void SetImageBitmap(Bitmap bm) => Image = bm;

        public void SetColorFilter(Color color) => Tint = color;

        public void SetColorFilter(ColorFilter cf)
        {
            // Any non-null filter is ignored here and leaves the tint as it was, unlike Android,
            // which applies the filter to the image.
            if (cf == null) Tint = null;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
    }

    public class ProgressBar : View
    {
        int progress;

        public ProgressBar(Context context) : base(context) { }

        public int Progress
        {
            get => progress;
            // Clamps to a fixed 0 to 100, whereas Android clamps to the bar's Max, which is 100
            // only by default and can be changed.
            set => progress = Math.Clamp(value, 0, 100);
        }
    }

    public class SeekBar : ProgressBar
    {
        public class StopTrackingTouchEventArgs : EventArgs
        {
            public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
            public SeekBar SeekBar { get; }
        }

        public SeekBar(Context context) : base(context) { }

        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;
    }

    public class ArrayAdapter
    {
        readonly string[] items;

        ArrayAdapter(string[] items) { this.items = items; }

        /// <summary>An adapter over a string array of the resources; each item shown with the given layout.</summary>
        public static ArrayAdapter CreateFromResource(Context context, int textArrayResId, int textViewResId) =>
            new ArrayAdapter(context.Resources.GetStringArray(textArrayResId));

        public int Count => items.Length;

        public void SetDropDownViewResource(int resource) { }
    }

    public class AdapterView : ViewGroup
    {
        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int position) { Position = position; }
            public int Position { get; }
        }

        public AdapterView(Context context) : base(context) { }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        protected void OnItemSelected(int position) => ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position));
    }

    public class Spinner : AdapterView
    {
        ArrayAdapter adapter;
        int selected = -1, reported = -1;

        public Spinner(Context context) : base(context) { }

        public int SelectedItemPosition => selected;

        public ArrayAdapter Adapter
        {
            get => adapter;
            set { adapter = value; selected = value != null && value.Count > 0 ? 0 : -1; reported = -1; ReportSelection(); }
        }

        /// <summary>Selects an item (as the user's pick does); ItemSelected follows once the spinner is in a window.</summary>
        public void SetSelection(int position)
        {
            if (adapter != null && position >= 0 && position < adapter.Count) selected = position;
            ReportSelection();
        }

        protected override void OnAttachedToWindow() => ReportSelection();

        // Android reports a selection after layout, only when it differs from the one last reported.
        void ReportSelection()
        {
            if (!IsAttached || selected < 0 || selected == reported) return;
            reported = selected;
            OnItemSelected(selected);
        }
    }
}
