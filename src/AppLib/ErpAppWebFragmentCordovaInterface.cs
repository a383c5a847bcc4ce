/*
 * Adapts an ErpAppWebFragment to Cordova's host interface so Cordova plugins can reach the
 * activity hosting that fragment. Permission checks report granted, messages return null, and the
 * request and activity-result methods have empty bodies.
 */
using System;

using Java.Lang;
using Java.Util.Concurrent;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using Org.Apache.Cordova;


namespace AppLib
{
	public class ErpAppWebFragmentCordovaInterface : Java.Lang.Object, ICordovaInterface
	{
		ErpAppWebFragment _ownerFragment;
		IExecutorService _threadPool;

		public ErpAppWebFragmentCordovaInterface(ErpAppWebFragment ownerFragment)
		{
			this.OwnerFragment = ownerFragment;
		}

		ErpAppWebFragment OwnerFragment
		{
			get { return this._ownerFragment; }
			set { this._ownerFragment = value; }
		}
		public IExecutorService ThreadPool
		{
			get { return this._threadPool; }
		}
		public Android.App.Activity Activity
		{
			// Resolved on each read, so it follows the fragment's current RootActivity rather than
			// a value captured at construction.
			get { return this.OwnerFragment.RootActivity; }
		}
		public bool HasPermission(string p0)
		{
			// Every permission name, including null, is reported as granted without any check.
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
