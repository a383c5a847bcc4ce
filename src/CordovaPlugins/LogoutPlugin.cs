/*
 * Cordova plugin that gives JavaScript an "ExitApp" action and forwards it to the fragment's
 * logout handler; it gives no opinion on navigation, requests or external URLs.
 */
using AppLib;
using Org.Apache.Cordova;
using Org.Json;

namespace CordovaPlugins
{
    class LogoutPlugin : CordovaPlugin
    {
        //نمونه برقرار با فرگمنت رابط کاربری
        private AppWebFragment ThisFragment;

        /// <summary>
        /// سازنده کلاس
        /// </summary>
        public LogoutPlugin(AppWebFragment thisFragment) : base()
        {
            ThisFragment = thisFragment;
        }

        /// <summary>
        /// اجرای یک عملیات قابل دسترس از کدهای جاوا اسکریپت 
        /// </summary>
        public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
        {
            if (action == "ExitApp")
            {
                if (ThisFragment != null)
                {
                    ThisFragment.OnLogoutInitiated();
                }
                // The action counts as handled even when no fragment was given, so the JavaScript
                // call never sees it as unknown.
                return true;
            }
            
            // Returning false tells Cordova that this plugin does not know the action.
            return false;
        }

        /// <summary>
        /// ایا اجازه هدایت به نشانی مورد نظردر فرگمنت وب لود می گردد
        /// </summary>
        public override Java.Lang.Boolean ShouldAllowNavigation(string p0)
        {
            // A null Boolean leaves the decision to other plugins or Cordova's defaults, and the
            // two hooks below return null the same way.
            return null;
        }

        /// <summary>
        /// ایا اجازه دسترسی به نشانی مورد نظر در فرگمنت وب لود می گردد
        /// </summary>
        public override Java.Lang.Boolean ShouldAllowRequest(string p0)
        {
            return null;
        }

        /// <summary>
        /// ایا اجازه باز کردن نشانی مورد نظر در فرگمنت وب لود می باشد
        /// </summary>
        public override Java.Lang.Boolean ShouldOpenExternalUrl(string p0)
        {
            return null;
        }

    }
}
