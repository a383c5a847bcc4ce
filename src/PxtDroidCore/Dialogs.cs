/*
 * Dialog helpers in which every AlertDialog is created, shown and dismissed inside RunOnUiThread.
 * ProgressIndicator keeps a message and a percentage; whenever either changes while a dialog
 * exists, it dismisses that dialog and shows a new one with the new text. Its subclasses fix the
 * style: non-cancelable and indeterminate, or showing a percentage and optionally cancelable.
 * SimpleAlertDialog stores its buttons as builder actions, builds the dialog in Display, and runs
 * onClose only once, whether a button or Dismiss closes it.
 */
using System;
using Android.App;
using Android.Content;
using Android.Views;

namespace PxtDroidCore
{
    /// <summary>
    /// A progress message shown as a dialog (Android's ProgressDialog options: style, cancelable,
    /// cancel on touch outside, indeterminate). A new message replaces the shown dialog.
    /// </summary>
    public class ProgressIndicator
    {
        protected readonly Android.App.Activity activity;
        readonly bool cancelable;
        readonly bool indeterminate;
        readonly Action onCancel;
        AlertDialog dialog;
        string message = string.Empty;
        int percent;

        public ProgressIndicator(Android.App.Activity activity, int style, bool cancelable = false, bool cancelOnTouchOutside = false,
            bool indeterminate = true, Action onCancel = null)
        {
            this.activity = activity;
            // Cancel-on-touch-outside is folded into cancelable, since the dialog is only given
            // SetCancelable.
            this.cancelable = cancelable || cancelOnTouchOutside;
            // Style 0 forces indeterminate, so StrictProgressIndicator never shows a percentage;
            // FileTransferProgressIndicator passes style 1 with indeterminate false so the
            // percentage shows.
            this.indeterminate = indeterminate || style == 0;
            this.onCancel = onCancel;
        }

        public void Show(string text)
        {
            // A null text is shown as an empty message.
            message = text ?? string.Empty;
            Open();
        }

        public void Show(int resId)
        {
            Show(activity.Resources.GetString(resId));
        }

        /// <summary>Changes the message of a shown indicator.</summary>
        public void ResetMessage(string text)
        {
            message = text ?? string.Empty;
            // With no dialog open, the new message is only stored and appears on the next Show.
            if (dialog != null)
                Open();
        }

        /// <summary>Closes the indicator and runs its cancel action, as Dialog.cancel does.</summary>
        public void Cancel()
        {
            // On the UI thread the dismissal runs at once, before onCancel; called from another
            // thread, the dismissal is posted, so onCancel may run before the dialog is gone.
            activity.RunOnUiThread(() =>
            {
                if (dialog != null && dialog.IsShowing)
                    dialog.Dismiss();
                dialog = null;
            });
            onCancel?.Invoke();
        }

        protected void SetPercent(int value)
        {
            // The value is clamped to 0..100, so 130 gives 100 and -5 gives 0; an unchanged value
            // does not rebuild the dialog.
            value = Math.Max(0, Math.Min(100, value));
            if (value == percent)
                return;
            percent = value;
            if (dialog != null)
                Open();
        }

        void Open()
        {
            // The text is built before the post, so the dialog shows the message and percent as
            // they were at this call; for example "Downloading" at 42 gives "Downloading 42%".
            var text = indeterminate ? message : message + " " + percent + "%";
            activity.RunOnUiThread(() =>
            {
                if (dialog != null && dialog.IsShowing)
                    dialog.Dismiss();
                var builder = new AlertDialog.Builder(activity);
                builder.SetMessage(text);
                builder.SetCancelable(cancelable);
                dialog = builder.Create();
                dialog.Show();
            });
        }
    }

    /// <summary>A progress indicator the user cannot cancel.</summary>
    public class StrictProgressIndicator : ProgressIndicator
    {
        public StrictProgressIndicator(Android.App.Activity activity) : base(activity, 0)
        {
        }
    }

    /// <summary>Download progress: the message followed by the percentage done.</summary>
    public class FileTransferProgressIndicator : ProgressIndicator
    {
        public FileTransferProgressIndicator(Android.App.Activity activity, bool cancelable = false, Action onCancel = null)
            : base(activity, 1, cancelable, false, false, onCancel)
        {
        }

        public void SetProgress(int percent)
        {
            SetPercent(percent);
        }
    }

    /// <summary>A message dialog with up to two buttons; onClose runs once when it closes.</summary>
    public class SimpleAlertDialog
    {
        readonly Android.App.Activity activity;
        readonly int themeId;
        readonly string title;
        readonly string message;
        readonly Action onClose;
        Action<AlertDialog.Builder> positive;
        Action<AlertDialog.Builder> negative;
        AlertDialog dialog;
        bool closed;

        /// <summary>
        /// The short form has no title and no onClose.
        /// </summary>
        public SimpleAlertDialog(Android.App.Activity activity, int themeId, string message)
            : this(activity, themeId, string.Empty, message, null)
        {
        }

        public SimpleAlertDialog(Android.App.Activity activity, int themeId, string title, string message, Action onClose)
        {
            this.activity = activity;
            this.themeId = themeId;
            this.title = title;
            this.message = message;
            this.onClose = onClose;
        }

        public SimpleAlertDialog SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            // The button is applied only in Display, and a second call replaces the first. Each
            // click runs the handler and then Close.
            positive = b => b.SetPositiveButton(text, OnButton(handler));
            return this;
        }

        public SimpleAlertDialog SetPositiveButton(int textResId, EventHandler<DialogClickEventArgs> handler)
        {
            positive = b => b.SetPositiveButton(textResId, OnButton(handler));
            return this;
        }

        public SimpleAlertDialog SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            negative = b => b.SetNegativeButton(text, OnButton(handler));
            return this;
        }

        public SimpleAlertDialog SetNegativeButton(int textResId, EventHandler<DialogClickEventArgs> handler)
        {
            negative = b => b.SetNegativeButton(textResId, OnButton(handler));
            return this;
        }

        public void Display(bool cancelable = true, View view = null)
        {
            activity.RunOnUiThread(() =>
            {
                // A theme id above zero selects the themed builder; zero or less, such as
                // TextMessageActivity's -1, selects the plain one.
                var builder = themeId > 0 ? new AlertDialog.Builder(activity, themeId) : new AlertDialog.Builder(activity);
                if (!string.IsNullOrEmpty(title))
                    builder.SetTitle(title);
                builder.SetMessage(message);
                if (view != null)
                    builder.SetView(view);
                builder.SetCancelable(cancelable);
                // The builder is read only here, so buttons set after Display do not change a
                // dialog that is already shown.
                positive?.Invoke(builder);
                negative?.Invoke(builder);
                dialog = builder.Create();
                dialog.Show();
            });
        }

        /// <summary>
        /// onClose runs at once on the calling thread, even before the posted dismissal and even if
        /// the dialog was never displayed.
        /// </summary>
        public void Dismiss()
        {
            activity.RunOnUiThread(() =>
            {
                if (dialog != null && dialog.IsShowing)
                    dialog.Dismiss();
            });
            Close();
        }

        EventHandler<DialogClickEventArgs> OnButton(EventHandler<DialogClickEventArgs> handler)
        {
            return (sender, e) =>
            {
                handler?.Invoke(sender, e);
                Close();
            };
        }

        void Close()
        {
            // The closed flag keeps onClose to one run: after a button click, a later Dismiss
            // still dismisses the dialog but does not call onClose again.
            if (closed)
                return;
            closed = true;
            onClose?.Invoke();
        }
    }
}
