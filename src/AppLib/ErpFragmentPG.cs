/*
 * Bridges the web page hosted by an ErpAppWebFragment to native Android code as a Cordova plugin,
 * dispatching each JavaScript call on its action string inside Execute. Data actions read or write
 * shared preferences, or values held by the fragment, and answer with a single-use PluginResult.
 * UI actions are handed to the fragment's activity through RunOnUiThread. Most work runs in
 * Task.Run, so Execute returns before the answer is sent. Several actions pair up through shared
 * preference keys: one writes the key and another reads it back.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Org.Apache.Cordova;
using Org.Json;
using PxtDroidCore;

namespace AppLib
{
	/// <summary>
	/// A Cordova plugin whose whole surface is Execute plus three URL hooks that leave every
	/// decision to Cordova.
	/// </summary>
	public class ErpFragmentPG : CordovaPlugin
	{
		/// <summary>
		/// The fragment that supplies data and performs UI work. Every branch except
		/// callNativeClientInstitutionData checks it for null first; with no fragment, most actions
		/// still answer, using empty or default values.
		/// </summary>
		private ErpAppWebFragment androidFrag;

		/// <summary>
		/// Binds the plugin to one fragment for its whole life; there is no later way to replace
		/// it.
		/// </summary>
		public ErpFragmentPG(ErpAppWebFragment frag)
		{
			this.androidFrag = frag;
		}

		/// <summary>
		/// Returns false only for an unknown action. Any exception thrown while the work is being
		/// dispatched is caught, and true is still returned. Work inside Task.Run or RunOnUiThread
		/// runs after Execute has returned, so its exceptions do not reach this method's catch
		/// block.
		/// </summary>
		public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
		{
			try {

				if (action == "callAlert") {

					// Asks the fragment to begin its exit on the UI thread. No PluginResult is
					// ever sent, so the JavaScript callback never fires.
					Task.Run (() => {
						if (androidFrag != null) {
							androidFrag.RootActivity.RunOnUiThread(() => {
								androidFrag.InitExit();
							});
						}
					});

				} else if (action == "callNativeClientInstitutionData") {

					Task.Run(() => {

						// The answer is a two-item array: [InstTitle, InstCode].
						JSONArray output = new JSONArray();

						output.Put(androidFrag.InstTitle);
						output.Put(androidFrag.InstCode);

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						// Setting KeepCallback to false makes this the only answer on this
						// callback id. The same setting is used on every result below.
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult (pcallbackResult);

					});

				} else if (action == "callNativeClientDataKey") {

					Task.Run (() => {

						JSONArray output = new JSONArray();

						// Reads the value that the UVXBCGUNQWV0SQ1MSU5FVMSN action stores under
						// the same decoded key. The default is an empty string when nothing has
						// been stored.
						string strText = PlatformUtils.GetStringPreference (FConstants.prefNameSpace, global::Resources.StringDecoder.DecodeString (2854), "");

						if (androidFrag != null) {

							// With no fragment, the stored text is returned as it is, without
							// decryption.
							strText = androidFrag.DecryptData (strText);
						}

						output.Put(strText);

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					});

				} else if (action == "UVXBCGUNQWV0SQ1MSU5FVMSN") {

					Task.Run (() => {
						string strPublicKey = "";

						if (androidFrag != null) {

							// The first argument is encrypted before it is stored. With no
							// fragment, an empty string is stored instead, which overwrites any
							// earlier value.
							strPublicKey = androidFrag.EncryptData (args.GetString (0));
						}

						PlatformUtils.SetStringPreference (FConstants.prefNameSpace, global::Resources.StringDecoder.DecodeString (2854), strPublicKey);

						if (callbackContext != null) {

							JSONArray output = new JSONArray();

							PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
							pcallbackResult.KeepCallback = false;
							callbackContext.SendPluginResult(pcallbackResult);

						}

					});

				} else if (action == "callNativeClientEnvData") {

					Task.Run (() => {

						// apiUrl stays empty when there is no fragment. The data source and data
						// store values are the ones saved by callNativeServiceStartUp.
						string apiUrl = string.Empty;

						if (androidFrag != null) {

							apiUrl = androidFrag.ApiUrl;

						}

						JSONArray output = new JSONArray();

						// Answer order is [data source, data store, api URL].
						output.Put(PlatformUtils.GetStringPreference (FConstants.prefNameSpace, FConstants.keyClientDataSource, ""));
						output.Put(PlatformUtils.GetStringPreference (FConstants.prefNameSpace, FConstants.keyClientDataStore, ""));
						output.Put(apiUrl);

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					});

				} else if (action == "UXWXMHWEWZP4") {

					Task.Run (() => {

						JSONArray output = new JSONArray();

						// The answer holds two items, or three when a fragment is present, because
						// AppInternalVersion is appended only in that case.
						output.Put(PlatformUtils.GetStringPreference (FConstants.prefNameSpace, global::Resources.StringDecoder.DecodeString (7670), ""));
						output.Put(global::Resources.StringDecoder.DecodeString (7690));

						if (androidFrag != null) {

							output.Put(androidFrag.AppInternalVersion);

						}

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					});

				} else if (action == "callNativeServiceStartUp") {

					Task.Run (() => {

						// Both settings are saved before the inner try, so a failure here does not
						// lead to the Error result below. Only failures in setting the flag or
						// starting the service produce Error.
						PlatformUtils.SetStringPreference (FConstants.prefNameSpace, FConstants.keyClientDataSource, args.GetString(0));
						PlatformUtils.SetStringPreference (FConstants.prefNameSpace, FConstants.keyClientDataStore, args.GetString(1));

						bool failed = false;
						try {

							// The start-up flag is set before the service is started. It stays
							// true even when no fragment exists and no service is started; in that
							// case the status is still Ok.
							PlatformUtils.SetBoolPreference (FConstants.prefNameSpace, FConstants.prefServiceStartUp, true);

							Intent msgSyncIntent = null;

							if(androidFrag != null) {
								
								msgSyncIntent = new Intent (androidFrag.RootActivity, typeof(InstMsgSyncService));

							}

							if(msgSyncIntent != null) {
								// The service receives the start command plus one extra string
								// pair, both read from the decoded string table.
								msgSyncIntent.PutExtra(FConstants.keyServiceCmd, FConstants.cmdServiceStart);
								msgSyncIntent.PutExtra(global::Resources.StringDecoder.DecodeString (3498), global::Resources.StringDecoder.DecodeString (4490));

								if(androidFrag != null) {
									androidFrag.RootActivity.StartService (msgSyncIntent);
								}

							}

						} catch(System.Exception) {
							failed = true;
						}

						if(callbackContext != null) {

							JSONArray output = new JSONArray();

							PluginResult pcallbackResult = new PluginResult(failed ? PluginResult.Status.Error : PluginResult.Status.Ok, output);
							pcallbackResult.KeepCallback = false;
							callbackContext.SendPluginResult(pcallbackResult);

						}

					});

				} else if (action == "callNativeTrackPageScreen") {

					Task.Run (() => {

						string trackPageId = "";

						if (androidFrag != null) {

							trackPageId = androidFrag.TrackingPageId;
						}

						// Unlike the other actions, this one answers with a plain string, not a
						// JSONArray. The string is empty when there is no fragment.
						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, trackPageId);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					});

				} else if (action == "ADfusamlvl2z049w") {

					Task.Run (() => {

						if (androidFrag != null) {

							// The fragment receives the callback and sends its own answer. With no
							// fragment, no answer is ever sent.
							androidFrag.SetLocalData(args.GetString(0), args.GetString(1), args.GetString(2), callbackContext);
						}

					});

				} else if (action == "callNativeGetLocalData") {

					Task.Run (() => {

						if (androidFrag != null) {

							// Same arrangement as the call above, using two arguments: the
							// fragment answers, or nothing answers.
							androidFrag.GetLocalData(args.GetString(0), args.GetString(1), callbackContext);
						}

					});

				} else if (action == "callNativeClientOpenApp") {

					// This branch runs on the thread that called Execute, not through Task.Run. It
					// then acknowledges with an empty Ok.
					if(androidFrag != null) { 

						androidFrag.OpenAppInPlayStore();

					}

					if (callbackContext != null) {

						JSONArray output = new JSONArray();
						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					}

				} else if (action == "callNativeInsecureHTTPWebView") {

					// The acknowledgement is sent before the document viewer opens. An Ok result
					// therefore means only that the call was received.
					if (callbackContext != null) {

						JSONArray output = new JSONArray();
		
						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					}

					if (androidFrag != null) {

						string strURL = args.GetString(0);

						// An empty URL gets the Ok answer but opens nothing.
						if (!string.IsNullOrEmpty (strURL)) {

							androidFrag.RootActivity.RunOnUiThread(() => {

								androidFrag.OpenUrlInDocViewer (strURL);

							});

						}

					}

				} else if (action == "callNativeOpenLocalResources") {

					// The action is acknowledged first; the resource then opens later on the UI
					// thread.
					if (callbackContext != null) {

						JSONArray output = new JSONArray();
		
						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					}

					if (androidFrag != null) {

						androidFrag.RootActivity.RunOnUiThread(() => {

							// Any missing trailing arguments, up to nine, are filled with empty
							// strings. For example, five arguments become args 0 to 4 followed by
							// four "" values. With fewer than three or more than nine arguments,
							// nothing is opened.
							if (args.Length () == 9) {

								androidFrag.OpenLocalResource (args.GetString (0), args.GetString (1), args.GetString (2), args.GetString (3), args.GetString (4), args.GetString (5), args.GetString (6), args.GetString (7), args.GetString (8));

							} else if (args.Length () == 8) {

								androidFrag.OpenLocalResource (args.GetString (0), args.GetString (1), args.GetString (2), args.GetString (3), args.GetString (4), args.GetString (5), args.GetString (6), args.GetString (7), "");

							} else if (args.Length () == 7) {

								androidFrag.OpenLocalResource (args.GetString (0), args.GetString (1), args.GetString (2), args.GetString (3), args.GetString (4), args.GetString (5), args.GetString (6), "", "");

							} else if (args.Length () == 6) {

								androidFrag.OpenLocalResource (args.GetString (0), args.GetString (1), args.GetString (2), args.GetString (3), args.GetString (4), args.GetString (5), "", "", "");

							} else if (args.Length () == 5) {

								androidFrag.OpenLocalResource (args.GetString (0), args.GetString (1), args.GetString (2), args.GetString (3), args.GetString (4), "", "", "", "");

							} else if (args.Length () == 4) {

								androidFrag.OpenLocalResource (args.GetString (0), args.GetString (1), args.GetString (2), args.GetString (3), "", "", "", "", "");

							} else if (args.Length () == 3) {

								androidFrag.OpenLocalResource (args.GetString (0), args.GetString (1), args.GetString (2), "", "", "", "", "", "");

							}

						});

					}

				} else if (action == "JCP8IMFOUk9VUl9QQVRIPSJA") {

					Task.Run (() => {

						bool failed = false;
						try {

							// Saves the first argument as clientAppPath. If the save fails, the
							// answer has Error status.
							PlatformUtils.SetStringPreference(FConstants.prefNameSpace, FConstants.clientAppPath, args.GetString (0));

						} catch(System.Exception) {
							failed = true;
						}

						if(callbackContext != null) {

							JSONArray output = new JSONArray();

							PluginResult pcallbackResult = new PluginResult(failed ? PluginResult.Status.Error : PluginResult.Status.Ok, output);
							pcallbackResult.KeepCallback = false;
							callbackContext.SendPluginResult(pcallbackResult);

						}

					});

				} else if(action == "callNativeClearAppCache") {

					Task.Run (() => {

						if(androidFrag != null) { 

							androidFrag.RootActivity.RunOnUiThread(() => {

								// The fragment receives the callback and answers once the cache
								// has been cleared.
								androidFrag.InitDeleteCache(callbackContext); 

							});

						}

					});

				} else if (action == "SFJBUkVZRw==") {

					Task.Run (() => {

						if (androidFrag != null) {

							androidFrag.RootActivity.RunOnUiThread(() => {

								// The fragment writes the first argument to the clipboard and
								// answers through the callback.
								androidFrag.SetClipboardText (args.GetString (0), callbackContext);

							});

						}

					});

				} else if (action == "R0VUS0hBUkVZ") {

					Task.Run (() => {

						if (androidFrag != null) {

							androidFrag.RootActivity.RunOnUiThread(() => {

								// The fragment reads the clipboard and returns its text through
								// the callback.
								androidFrag.GetClipboardText (callbackContext);

							});

						}

					});

				} else if (action == "QkFTRTY0U1RSSU5HU1RST1JFS0VZWQ==") {

					// This branch and the four after it share one pattern. Each sends an empty Ok
					// immediately. Then, if a fragment exists and the first argument is not empty,
					// it passes that argument to a fragment method on the UI thread.
					if (callbackContext != null) {

						JSONArray output = new JSONArray();

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					}

					if(androidFrag != null) {

						string base64Text = args.GetString (0);

						if (!string.IsNullOrEmpty(base64Text)) {

							androidFrag.RootActivity.RunOnUiThread(() => {

								// Here the first argument goes to InitMessageUsingFile.
								androidFrag.InitMessageUsingFile(base64Text);

							});

						}

					}

				} else if (action == "callNativeB64SocialShare") {

					if (callbackContext != null) {

						JSONArray output = new JSONArray();

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					}

					if(androidFrag != null) {

						string base64Text = args.GetString (0);

						if (!string.IsNullOrEmpty(base64Text)) {

							androidFrag.RootActivity.RunOnUiThread(() => {

								// Here the first argument goes to InitMessageUsingGallery.
								androidFrag.InitMessageUsingGallery(base64Text);

							});

						}

					}

				} else if (action == "callNativeInitChatMsg") {

					if (callbackContext != null) {

						JSONArray output = new JSONArray();

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					}

					if(androidFrag != null) {

						string base64Text = args.GetString (0);

						if (!string.IsNullOrEmpty(base64Text)) {

							androidFrag.RootActivity.RunOnUiThread(() => {

								// Here the first argument goes to InitTextMessage.
								androidFrag.InitTextMessage(base64Text);

							});

						}

					}

				} else if (action == "callNativeExternalB64SocialShare") {

					if (callbackContext != null) {

						JSONArray output = new JSONArray();

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					}

					if (androidFrag != null) {

						string base64Url = args.GetString (0);

						if (!string.IsNullOrEmpty (base64Url)) {

							androidFrag.RootActivity.RunOnUiThread(() => {

								// Here the first argument goes to ShareText.
								androidFrag.ShareText (base64Url);

							});

						}

					}

				} else if (action == "callNativeOpenB64ExternalUrl") {

					if (callbackContext != null) {

						JSONArray output = new JSONArray();

						PluginResult pcallbackResult = new PluginResult(PluginResult.Status.Ok, output);
						pcallbackResult.KeepCallback = false;
						callbackContext.SendPluginResult(pcallbackResult);

					}

					if (androidFrag != null) {

						string base64Url = args.GetString (0);

						if (!string.IsNullOrEmpty (base64Url)) {

							androidFrag.RootActivity.RunOnUiThread(() => {

								// Here the first argument goes to OpenExternalB64EncodedUrl, which
								// receives the text exactly as the page sent it.
								androidFrag.OpenExternalB64EncodedUrl (base64Url);

							});

						}

					}

				} else {
					// Returning false tells Cordova that this plugin does not handle the action.
					return false;
				}

			} catch(System.Exception) {

			}

			// This is reached for every recognised action, including those whose dispatch threw an
			// exception.
			return true;
		}
	
		// null gives no answer, so Cordova's allow list from config.xml decides.
		public override Java.Lang.Boolean  ShouldAllowNavigation(string p0) {
			return null;
		}

		public override Java.Lang.Boolean  ShouldAllowRequest(string p0) {
			return null;
		}	

		public override Java.Lang.Boolean ShouldOpenExternalUrl (string p0) {
			return null;
		}
	}
}
