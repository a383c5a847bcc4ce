/*
 * Hosts a Cordova-driven Android WebView inside a support-library fragment. The constructor
 * creates the companion interface class, and OnAttach stores the host activity, which Cordova
 * later reads through that interface. Initialize must run before LoadUrl, Refresh, ClearHistory,
 * GoBack or SetErrorPage. It finds the SystemWebView in a caller-supplied view, builds the Cordova
 * engine around it, hands the URL properties to the web client and registers plugins. The URL
 * properties must therefore be set before Initialize is called.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Webkit;

using Android.Support.V7;
using Android.Support.V7.App;


using Fragment = Android.Support.V4.App.Fragment;
using Application = Android.App.Application;
using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;
using Java.Util.Concurrent;

using System.IO;

using PxtDroidCore;

using static Android.Views.View;
using Plugin.FilePicker;
using App.Web;

namespace AppLib
{
	public class AppWebFragment : Android.Support.V4.App.Fragment
	{
		public string AppUrl { get; set; }
		public string AppWwwUrl { get; set; }
		public string AppSecUrl { get; set; }
		public string AppDefDownloadFileName { get; set; }
		public string AppFileDownloadTitle { get; set; }
		public List<string> WhiteListedUrls { get; set; }


		// CUSTOMIZATIONS
		public PxtDroidCore.Activity RootActivity { get; set; } = null;
		public View FragmentView { get; set; } = null;
		//

		SystemWebView webView;
		CordovaWebViewImpl cordovaWebView;
		AppWebFragmentCordovaInterface cordovaInterface;
		AppWebViewClient webViewClient;


		public AppWebFragment()
		{
			cordovaInterface = new AppWebFragmentCordovaInterface(this);
		}
		public override void OnAttach(Android.App.Activity activity)
		{
			base.OnAttach(activity);
			// The cast throws if the host is not a PxtDroidCore.Activity, and Cordova obtains its
			// Activity from this property.
			RootActivity = (PxtDroidCore.Activity)activity;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		//CUSTOM
		public override void OnDestroy()
		{
			base.OnDestroy();

			// Destroy for plugins to manage resources
			try
			{
				// Gives Cordova plugins a chance to release their resources. The webView field is
				// null if Initialize never ran.
				webView.CordovaWebView.HandleDestroy();
			}
			catch (Exception)
			{

			}
		}

		public override View OnCreateView(LayoutInflater inflater,
		  ViewGroup container, Bundle savedInstanceState)
		{
			// Returns the base fragment view, because the web view comes from the view passed to
			// Initialize instead.
			return base.OnCreateView(inflater, container,
			  savedInstanceState);
		}


		// CUSTOM
		public void Initialize(View view, int resId,
		  OnProgressChanged delProgressChanged = null, OnInternetError delIntError = null,
		  OnPageStart delPageStart = null, OnPageFinish delPageFinish = null)
		{
			ConfigXmlParser cxmlParser = new ConfigXmlParser();

			// The view must contain a SystemWebView under resId, or this cast fails.
			webView = (SystemWebView)view.FindViewById(resId); // Added to accommodate cordova

			webView.Settings.JavaScriptEnabled = true;
			webView.Settings.CacheMode = Android.Webkit.CacheModes.Default;
			webView.Settings.UserAgentString = @"USERAGENTHERD";

			//WEB VIEW READY//
			webView.Visibility = ViewStates.Invisible;

			SystemWebViewEngine webViewEngine = new SystemWebViewEngine(webView);
			cordovaWebView = new CordovaWebViewImpl(webViewEngine);


			webViewClient = new AppWebViewClient(webViewEngine, this);

			// The client receives the URL properties as they stand now, so later changes to AppUrl
			// or AppSecUrl do not reach it.
			webViewClient.SetBaseUrl(AppUrl);
			webViewClient.SetLoginUrl(AppSecUrl);

			webViewClient.SetDefaultDownloadFileName(AppDefDownloadFileName);
			webViewClient.SetFileDownloadTitle(AppFileDownloadTitle);


			webViewClient.SetUrlSchemes(WhiteListedUrls);


			webView.SetWebViewClient(webViewClient);

			// The timeout and the extra plugin entry are added after parsing config.xml, so they
			// are included in what Init receives.
			cxmlParser.Parse(Application.Context);

			// The value 60000 ms is 60 seconds.
			cxmlParser.Preferences.Set("LoadUrlTimeoutValue", 60000);
			cxmlParser.PluginEntries.Add(new PluginEntry("File", new CordovaPlugins.LogoutPlugin(this)));

			cordovaWebView.Init(cordovaInterface, cxmlParser.PluginEntries,
			  cxmlParser.Preferences);

			cordovaWebView.ClearCache();

			// A chrome client is installed only when a progress delegate is supplied.
			if (delProgressChanged != null)
				webView.SetWebChromeClient(new AppWebChromeClient(webViewEngine, delProgressChanged));

			if (delIntError != null)
				webViewClient.InternetErrorCallback = delIntError;

			if (delPageStart != null)
				webViewClient.PageStartCallback = delPageStart;

			if (delPageFinish != null)
				webViewClient.PageFinishCallback = delPageFinish;

		}

		public void LoadUrl(string url = "")
		{
			// A null or empty url falls back to AppUrl, so LoadUrl() loads the configured start
			// page.
			if (string.IsNullOrEmpty(url))
				cordovaWebView.LoadUrl(AppUrl);
			else
				cordovaWebView.LoadUrl(url);
		}

		// Customizations

		public void SetErrorPage()
		{

			// Loads the bundled asset directly on the WebView rather than through cordovaWebView.
			webView.LoadUrl("file:///android_asset/Error.html");
			webView.Invalidate();
		}

		public void ClearHistory()
		{
			cordovaWebView.ClearHistory();
		}

		public void Refresh()
		{
			// Stops any load in progress, then reloads the current URL.
			cordovaWebView.StopLoading();
			cordovaWebView.LoadUrl(cordovaWebView.Url);
		}

		public void SetBrowserVisibility(ViewStates state)
		{
			webView.Visibility = state;
		}

		public void GoBack()
		{
			// Does nothing when there is no back history.
			if (webView.CanGoBack())
			{
				webView.GoBack();
			}
		}

		/// <summary>
		/// An empty virtual hook that subclasses can override to react to logout.
		/// </summary>
		public virtual void OnLogoutInitiated()
		{

		}

		public void OpenExternalUrl(string url)
		{
			var uri = Android.Net.Uri.Parse(url);
			// Passes the URL to whichever app handles ACTION_VIEW for it.
			StartActivity(new Android.Content.Intent(Android.Content.Intent.ActionView, uri));
		}
	}

	/// <summary>
	/// Adapts the fragment to ICordovaInterface so that Cordova can reach the host activity.
	/// </summary>
	public class AppWebFragmentCordovaInterface : Java.Lang.Object, ICordovaInterface
	{
		AppWebFragment fragment;
		IExecutorService threadPool;

		private AppWebFragment WebFragment { get => fragment; set => fragment = value; }
		public IExecutorService ThreadPool => threadPool;
		/// <summary>
		/// Read from the fragment on every call, so it returns null until OnAttach has run.
		/// </summary>
		public Android.App.Activity Activity => WebFragment.RootActivity;

		public AppWebFragmentCordovaInterface(AppWebFragment fragment)
		{
			WebFragment = fragment;
		}

		public bool HasPermission(string p0)
		{
			return true;
		}

		public Java.Lang.Object OnMessage(string p0, Java.Lang.Object p1)
		{
			return null;
		}

		public void RequestPermission(CordovaPlugin p0, int p1, string p2)
		{
		}

		public void RequestPermissions(CordovaPlugin p0, int p1, string[] p2)
		{
		}

		public void SetActivityResultCallback(CordovaPlugin p0)
		{
		}

		public void StartActivityForResult(CordovaPlugin p0, Intent p1, int p2)
		{
		}
	}
}
