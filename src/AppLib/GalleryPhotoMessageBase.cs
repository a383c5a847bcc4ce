/*
 * Lets the user pick a JPEG or PNG from the gallery, stages a compressed copy and a thumbnail in
 * temp storage, and after the user confirms, posts it as a public photo message. The flow is:
 * OnCreate decodes any message text from the launching intent, Init sets TempStoragePath and
 * checks the storage permission, the permission result goes to OnReadGalleryDataPermission, which
 * opens the chooser, and OnActivityResult prepares the files and shows the confirmation dialog.
 * SendImage then makes three requests in order: upload the image, open a message session, and send
 * the message that references the uploaded resource.
 */
using System;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using PxtDroidCore;
using System.IO;
using System.Threading.Tasks;
using Android.Support.V4.Content;

namespace AppLib
{
	public class GalleryPhotoMessageBase : PxtDroidCore.Activity
	{
        /// <summary>
        /// Cleared just before the chooser is launched and set again in OnResume, so
        /// OnActivityResult shows the dialog only once this activity has resumed.
        /// </summary>
        bool isOnResumeCompleted = false;
        String tempStoragePath;
        String photoMsgTextUnEnc = "";
        /// <summary>
        /// Kept so that OnStop can dismiss an open prompt; each button handler sets it back to
        /// null.
        /// </summary>
        SimpleAlertDialog messagePromptDialog = null;
        public bool IsOnResumeCompleted
        {
            get { return isOnResumeCompleted; }
            set { isOnResumeCompleted = value; }
        }

        public string TempStoragePath
        {
	        get { return tempStoragePath; }
	        set { tempStoragePath = value; }
        }
        /// <summary>
        /// Layout resource that is inflated as the body of the confirmation dialog.
        /// </summary>
        public int ImagePostPromptResId
        {
	        get { return imagePostPromptResId; }
	        set { imagePostPromptResId = value; }
        }
        /// <summary>
        /// Id of the ImageView inside that layout that shows the thumbnail.
        /// </summary>
        public int ImgPromptResId
        {
	        get { return imgPromptResId; }
	        set { imgPromptResId = value; }
        }

        int imagePostPromptResId;
        int imgPromptResId;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The extra is expected to be UTF-8 text encoded as Base64; SendImage encodes it back
            // to Base64 as msgTextB64.
            String tmpString = Intent.GetStringExtra(AppMain.IntentMsgTextExtraKey);
            if(!string.IsNullOrEmpty(tmpString))
            {
                try
                {
                    // Invalid Base64 throws, and the exception is swallowed, so photoMsgTextUnEnc
                    // stays "" and an empty text is sent.
                    photoMsgTextUnEnc = System.Text.Encoding.UTF8.GetString(
                        System.Convert.FromBase64String(tmpString));
                }catch(Exception){}
            }
        }
        /// <summary>
        /// Must run before a chooser result arrives, because OnActivityResult combines
        /// TempStoragePath with the new file names.
        /// </summary>
        public void Init()
        {
            PxtDroidCore.Application app = (PxtDroidCore.Application)(Application);
            TempStoragePath = app.MainAppState.TempStoragePath;

            CheckReadGalleryDataPermission();
        }
        protected override void OnResume()
        {
	        base.OnResume();

	        IsOnResumeCompleted = true;
        }
        protected override void OnStop()
        {
	        base.OnStop();

	        // Dismissing here keeps the prompt from outliving the visible activity.
	        if(messagePromptDialog != null)
		        messagePromptDialog.Dismiss();
        }

        /// <summary>
        /// Reports a status code: 0 means below Android M, where runtime permissions don't exist,
        /// and 1 means already granted. Otherwise it requests the permission with request code 1,
        /// and the answer arrives in OnRequestPermissionsResult.
        /// </summary>
        public void CheckReadGalleryDataPermission()
        {
            if (Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.M)
            {
                OnReadGalleryDataPermission(0);
                return;
            }
            if (CheckSelfPermission(Manifest.Permission.ReadExternalStorage) != Permission.Granted)
            {
                RequestPermissions(new String[] { Manifest.Permission.ReadExternalStorage },
                    1);
                return;
            }

            OnReadGalleryDataPermission(1);
        }
        public override void OnRequestPermissionsResult(int requestCode,
            string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            switch (requestCode)
            {
                case 1:
                    {
                        // An empty grantResults array, as when the request is interrupted, counts
                        // as denied and leads to status 3.
                        if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                        {
                            Toast.MakeText(Application,
                                Resource.String.str_permission_required,
                                ToastLength.Short).Show();
                            OnReadGalleryDataPermission(2);
                        }
                        else
                        {
                            Toast.MakeText(Application,
                                Resource.String.str_read_external_storage_denied,
                                ToastLength.Short).Show();
                            OnReadGalleryDataPermission(3);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Statuses 0, 1 and 2 open the image chooser; any other value, in practice 3 for denied,
        /// finishes the activity.
        /// </summary>
        public void OnReadGalleryDataPermission(int status)
        {
            switch(status)
            {
            case 0:
            case 1:
            case 2:
	            break;
            default:
	            this.Finish();
                return;
            }

            isOnResumeCompleted = false;

            Intent intent = new Intent();
            intent.SetType("image/jpeg");
            intent.SetAction(Intent.ActionGetContent);

            // Request code 2 is the code that OnActivityResult checks for.
            this.StartActivityForResult(Intent.CreateChooser(intent,
			        Application.Resources.GetString(Resource.String.str_select_image_to_send)), 
				        2);
        }
        protected async override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
	        String filePath = null;
	        String imageFileName = null;
	        String dstImgFilePath = null;
	        String dstTnImgFilePath = null;
	        // Stays true on every failure or cancel path, so the activity closes; it is cleared
	        // only when the confirmation dialog is shown.
	        bool finishActivity = true;

	        base.OnActivityResult(requestCode, resultCode, data);

	        if ((requestCode == 2)
		        && (resultCode == Result.Ok)
		        && (data != null))
	        {
		        if (data.Data != null)
		        {
			        // Resolves the returned content Uri to a file path so the image can be copied
			        // with File APIs.
			        filePath = FileUtils.GetAbsoluteFilePathFromUri(data.Data, this);
			        if (!string.IsNullOrEmpty(filePath))
			        {
				        if (File.Exists(filePath))
				        {
					        string originalFileName = System.IO.Path.GetFileName(filePath);
					        string fileExt = "";
					        // Takes the last dot, so "Photo.Final.JPG" gives ".jpg" after ToLower;
					        // a name without a dot gives "" and is rejected.
					        int lastDot = originalFileName.LastIndexOf('.');

					        if (lastDot != -1)
						        fileExt = originalFileName.Substring(lastDot).Trim().ToLower();

					        if ((fileExt != ".jpg") && (fileExt != ".png")
						        && (fileExt != ".jpeg"))
					        {
						        Toast.MakeText(Application, Resource.String.str_send_img_msg_invalid_img_fili,
							        ToastLength.Short).Show();
					        }
					        else
					        {
						        DateTime utcDt = DateTime.UtcNow;
						        // Names the copy after the current UTC time in 14 digits (year to
						        // second) plus the original extension, and the thumbnail name adds
						        // "_thumb" before it. Two picks within the same second produce the
						        // same names.
						        imageFileName = utcDt.ToString("yyyyMMddHHmmss") + fileExt;

						        dstImgFilePath = System.IO.Path.Combine(TempStoragePath,
							        imageFileName);

						        FileUtils.CopyFile(filePath,
							        dstImgFilePath, true, false, true);

						        PxtDroidCore.StrictProgressIndicator copyProgInd = new PxtDroidCore.StrictProgressIndicator(this);
						        copyProgInd.Show(Resource.String.str_progress_task_importing_img);
						        // Compression runs on a worker thread behind the progress
						        // indicator so the UI thread stays responsive; it overwrites the
						        // copy at dstImgFilePath.
						        await Task.Run(() =>
						        {
	                                Imaging.CompressImageEx(dstImgFilePath);
						        });

						        String tnImgNewFileName = utcDt.ToString("yyyyMMddHHmmss")
							        + "_thumb" + fileExt;

						        dstTnImgFilePath = System.IO.Path.Combine(TempStoragePath,
							        tnImgNewFileName);

						        // The thumbnail is decoded from the compressed copy and always
						        // written as JPEG at quality 80. If decoding returns null, no
						        // thumbnail file is written and the dialog shows no image.
						        Bitmap tnBmp = await Imaging.DecodeBitmapAsync(dstImgFilePath);
						        if (tnBmp != null)
							        Imaging.CompressBitmapToFileEx(tnBmp, dstTnImgFilePath, Bitmap.CompressFormat.Jpeg, 80);
						        copyProgInd.Cancel();

						        if (IsOnResumeCompleted)
						        {
							        this.messagePromptDialog = new SimpleAlertDialog(this, -1, Application.Resources.GetString(Resource.String.str_send_photo_message));
							        // OK hands off to SendImage, which deletes the staged files
							        // and finishes the activity. The bitmap is disposed here
							        // because the dialog's ImageView uses it until a choice is
							        // made.
							        messagePromptDialog.SetPositiveButton(Resource.String.str_ok,
								        delegate
								        {
									        SendImage(this, imageFileName, dstImgFilePath, dstTnImgFilePath);
									        tnBmp?.Dispose();
									        this.messagePromptDialog = null;
								        });
							        // Cancel deletes both staged files before finishing, so
							        // nothing is left in temp storage.
							        messagePromptDialog.SetNegativeButton(Resource.String.str_cancel,
								        delegate
								        {
									        if (File.Exists(dstImgFilePath))
										        File.Delete(dstImgFilePath);
									        if (File.Exists(dstTnImgFilePath))
										        File.Delete(dstTnImgFilePath);

									        tnBmp?.Dispose();
									        this.messagePromptDialog = null;
									        Finish();
								        });

							        // Inflated with no parent and passed to Display as the dialog
							        // body.
							        View promptParentView = LayoutInflater.From(this).Inflate(ImagePostPromptResId, null);
							        promptParentView.FindViewById<ImageView>(ImgPromptResId).SetImageBitmap(tnBmp);
							        messagePromptDialog.Display(false, promptParentView);
							        finishActivity = false;
						        }
					        }
				        }
				        else
				        {
					        Toast.MakeText(Application, Resource.String.str_send_img_msg_invalid_img_filen,
						        ToastLength.Short).Show();
				        }
			        }
			        else
			        {
				        Toast.MakeText(Application, Resource.String.str_send_img_msg_unable_get_img_path,
					        ToastLength.Short).Show();
			        }
		        }
	        }

	        // Also reached when the result is not request 2, is not Ok, or carries no data.
	        if (finishActivity)
		        Finish();
        }

        /// <summary>
        /// Runs the three requests in order, each with a timeout argument of 45. On a failure after
        /// the first request starts, the progress indicator is cancelled, a toast shows the result
        /// code, and the method returns without deleting the files or finishing.
        /// </summary>
        private async void SendImage(PxtDroidCore.Activity activity, string imgFileName, string imgFilePath, string tnImgFilePath)
        {
	        FileInfo imgFileInfo = new FileInfo(imgFilePath);
	        // The limit 5242880 is 5 × 1024 × 1024 bytes, checked after compression. Too large a
	        // file only shows a toast and returns, leaving the activity open.
	        if (imgFileInfo.Length > 5242880L)
	        {
		        Toast.MakeText(Application, Resource.String.str_send_img_msg_img_size_too_big, 
			        ToastLength.Long).Show();
		        return;
	        }

	        ApplicationState appState = ((PxtDroidCore.Application)(Application)).MainAppState;
	        ProgressIndicator progInd = new ProgressIndicator(this, 1,
					        false, false, true, null);
	        progInd.Show(Resource.String.str_sending_file);

	        CreateMsgResource createResReq = new CreateMsgResource(appState.ApiUrl, appState.AppInternalVersion,
			        appState.InstCode);
	        // The whole compressed file is read into memory and sent as Base64 in a single
	        // request.
	        createResReq.In.b64Data = System.Convert.ToBase64String(File.ReadAllBytes(imgFilePath));
	        await createResReq.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
	        if (createResReq.ResultCode != 200)
	        {
		        progInd.Cancel();
		        Toast.MakeText(this, string.Format(Resources.GetString(Resource.String.str_invalid_server_response_num), createResReq.ResultCode),
			        ToastLength.Long).Show();
		        return;
	        }
	        // A 200 response without a resource name is treated as a failure, because the final
	        // message must reference that name.
	        if (string.IsNullOrEmpty(createResReq.Out.postresname))
	        {
		        progInd.Cancel();
		        Toast.MakeText(this, string.Format(Resources.GetString(Resource.String.str_invalid_server_response_num), createResReq.ResultCode),
			        ToastLength.Long).Show();
		        return;
	        }
	        progInd.ResetMessage(Resources.GetString(Resource.String.str_sending_photo_message));

	        InitPublicMsg initMsgReq = new InitPublicMsg(appState.ApiUrl, appState.AppInternalVersion,
			        appState.InstCode);
	        await initMsgReq.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
	        if (initMsgReq.ResultCode != 200)
	        {
		        progInd.Cancel();
		        Toast.MakeText(this, string.Format(Resources.GetString(Resource.String.str_invalid_server_response_num), initMsgReq.ResultCode),
			        ToastLength.Long).Show();
		        return;
	        }
	        progInd.ResetMessage(Resources.GetString(Resource.String.str_sending_message));

	        // Builds the JSON {"sk":"<sessionkey>"}; the doubled braces are string.Format escapes
	        // for literal braces.
	        String sessKeyStr = string.Format("{{\"sk\":\"{0}\"}}", initMsgReq.Out.sessionkey);
	        SendPublicMsg sendMsgReq = new SendPublicMsg(appState.ApiUrl, appState.AppInternalVersion,
			        appState.InstCode);
	        sendMsgReq.In.msgHeader = Utils.EncryptSessionString(sessKeyStr);
	        sendMsgReq.In.msgType = AppMain.TrnsPubMsgTypeCode;
	        // Ties the message to the image uploaded by CreateMsgResource, and msgResName carries
	        // the timestamped name.
	        sendMsgReq.In.msgResId = createResReq.Out.postresname;
	        sendMsgReq.In.msgResName = imgFileName;
	        sendMsgReq.In.msgResSize = Utils.GetFileSizeInWord(imgFileInfo.Length);
	        sendMsgReq.In.msgTextB64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(this.photoMsgTextUnEnc));
	        await sendMsgReq.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
	        progInd.Cancel();

	        // Once the send request has run, the staged files are deleted whatever its result
	        // code.
	        if (File.Exists(imgFilePath))
		        File.Delete(imgFilePath);
	        if (File.Exists(tnImgFilePath))
		        File.Delete(tnImgFilePath);

	        // Failure and success both end in Finish; only the toast differs.
	        if (sendMsgReq.ResultCode != 200)
	        {
		        Toast.MakeText(this, string.Format(Resources.GetString(Resource.String.str_invalid_server_response_num), sendMsgReq.ResultCode),
			        ToastLength.Long).Show();
	        }
	        else
	        {
		        Toast.MakeText(Application, Resource.String.str_photo_message_sent, ToastLength.Short).Show();
	        }

	        this.Finish();
        }
	}
}
