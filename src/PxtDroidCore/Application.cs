using Android.Content;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace PxtDroidCore
{
    /// <summary>The app's Application: holds the state every screen and service shares.</summary>
    public class Application : Android.App.Application
    {
        public ApplicationState MainAppState { get; set; }
    }

    /// <summary>Base activity of the app's screens. The app's main activity answers the Get...Intent calls.</summary>
    public class Activity : AppCompatActivity
    {
        public void ShowToast(string message, ToastLength length, GravityFlags gravity)
        {
            var toast = Toast.MakeText(this, message, length);
            toast.SetGravity(gravity, 0, 0);
            toast.Show();
        }

        // An activity that offers no such screen gives null.
        public virtual Intent GetDocViewerIntent() { return null; }
        public virtual Intent GetTextMessageIntent() { return null; }
        public virtual Intent GetGalleryPhotoMessageIntent() { return null; }
        public virtual Intent GetFileMessageIntent() { return null; }
    }
}
