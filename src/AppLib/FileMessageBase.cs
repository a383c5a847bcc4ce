/*
 * Lets the user pick a file, copies it into the app's temp storage folder, asks for confirmation,
 * and then uploads it and sends it to the server as a message. OnCreate decodes optional Base64
 * UTF-8 text from the intent into txt, which is prepended to the confirmation prompt and later
 * sent as the message body. Init must be called after creation: it reads TempStoragePath from the
 * application state and starts the permission check. Every permission path ends in
 * OnReadExternalDataPermission, which either opens the picker or finishes the activity. The shared
 * alertDialog field is dismissed in OnStop unless a button has already cleared it.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using PxtDroidCore;
using System.IO;
using Android;
using System.Text;
using Android.Widget;
using Plugin.FilePicker.Abstractions;
using Plugin.FilePicker;

namespace AppLib
{
    public class FileMessageBase : PxtDroidCore.Activity
    {
        private string txt = "";
        String tempStoragePath;
        SimpleAlertDialog alertDialog;

        public String TempStoragePath { get => tempStoragePath; set => tempStoragePath = value; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            string extShareTxt = this.Intent.GetStringExtra(AppMain.IntentMsgTextExtraKey);
            if (!String.IsNullOrEmpty(extShareTxt))
            {
                try
                {
                    // If the extra is not valid Base64, the exception is caught and txt stays as
                    // the empty string.
                    txt = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(extShareTxt));
                }
                catch (Exception ex)
                {
                }
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (alertDialog != null) alertDialog.Dismiss();
        }

        public void Init()
        {
            PxtDroidCore.Application app = (PxtDroidCore.Application)this.Application;

            TempStoragePath = app.MainAppState.TempStoragePath;
            CheckReadExternalDataPermission();
        }

        public void CheckReadExternalDataPermission()
        {
            // Below API 23 the permission is granted at install time, so the picker opens at once
            // with status 0.
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.M)
            {
                OnReadExternalDataPermission(0);
                return;
            }
            else
            {
                if (this.CheckSelfPermission(Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted)
                {
                    // The result arrives later in OnRequestPermissionsResult, and request code 1
                    // must match the check there.
                    RequestPermissions(new string[] { Manifest.Permission.ReadExternalStorage }, 1);
                    return;
                }
                else
                {
                    OnReadExternalDataPermission(1);
                    return;
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode == 1)
            {
                // An empty grantResults array, such as from a cancelled request, is treated as a
                // denial, giving status 3 and closing the activity.
                if (grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
                {
                    Toast.MakeText(this.Application, "مجوز دریافت فایل از حافظه خارجی داده شده است", ToastLength.Short).Show();
                    OnReadExternalDataPermission(2);
                }
                else
                {
                    Toast.MakeText(this.Application, "مجوز ثبت فایل در حافظه خارجی داده نشده. برنامه به درستی کار نخواهد کرد...", ToastLength.Short).Show();
                    OnReadExternalDataPermission(3);
                }
            }
        }

        public void OnReadExternalDataPermission(int status)
        {
            // Statuses 0, 1 and 2 are the three granted paths; any other value closes the
            // activity.
            switch (status)
            {
                case 0:
                case 1:
                case 2:
                    InitFileMessage();
                    break;
                default:
                    this.Finish();
                    break;
            }
        }

        public async void InitFileMessage()
        {
            try
            {
                // A null result means the picker was cancelled, so the activity closes.
                var data = await Plugin.FilePicker.CrossFilePicker.Current.PickFile();

                if (data == null)
                {
                    Finish();
                    return;
                }

                string fileName = data.FileName;
                // GetFileName keeps only the last segment, so a picked name of "a/b/c.pdf" becomes
                // TempStoragePath/c.pdf, and WriteAllBytes overwrites any file already there with
                // that name.
                string dstFilePath = System.IO.Path.Combine(TempStoragePath, System.IO.Path.GetFileName(fileName));

                // The IOException is handled by the catch below, which shows a toast and leaves
                // the activity open.
                if (!IsInsideFolder(TempStoragePath, dstFilePath))
                {
                    throw new IOException();
                }

                File.WriteAllBytes(dstFilePath, data.DataArray);

                alertDialog = new SimpleAlertDialog(this, -1, string.Concat(txt, "با ارسال فایل ", fileName, " موافقید؟"));
                alertDialog.SetPositiveButton("تایید", new EventHandler<DialogClickEventArgs>((sender, e) =>
                {
                    SendFile(this, fileName, dstFilePath);
                    alertDialog = null;
                }));
                alertDialog.SetNegativeButton("انصراف", new EventHandler<DialogClickEventArgs>(OnSendFileCancelled));
                alertDialog.Display();
            }
            catch (Exception ex)
            {
                Toast.MakeText(this.Application, "امکان ذخیره فایل انتخابی در حافظه جانبی گوشی ممکن نشد", ToastLength.Short).Show();
            }
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            // A trailing separator is forced onto the root, so baseDir "/data/tmp" becomes
            // "/data/tmp/" and "/data/tmpx/f" does not match. An empty baseDir resolves against
            // the current directory, and the Ordinal comparison is case-sensitive.
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        private void OnSendFileCancelled(object sender, DialogClickEventArgs e)
        {
            // Clearing the field first means OnStop will not try to dismiss a dialog that has
            // already been answered.
            alertDialog = null;
            Finish();
        }

        /// <summary>
        /// تابع ارسال فایل به سرور
        /// </summary>
        private async void SendFile(PxtDroidCore.Activity ThisActivity, string fileName, string filePath)
        {
            FileInfo fileInfo = new System.IO.FileInfo(filePath);
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes, and a file of exactly that size is
            // still sent. A larger copy is deleted without any request being made.
            if (fileInfo.Length <= 1024 * 1024 * 10)
            {
                ApplicationState appState = ((PxtDroidCore.Application)ThisActivity.Application).MainAppState;

                ProgressIndicator pi = new ProgressIndicator(ThisActivity, 1);
                pi.Show("در حال ایجاد منبع پستی");

                //ایجاد منبع پستی در سرور

                CreateMsgResource resourceObj = new CreateMsgResource(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);
                // The whole file is read into memory and Base64-encoded, which grows the payload
                // to about 4/3 of the file size.
                resourceObj.In.b64Data = Convert.ToBase64String(System.IO.File.ReadAllBytes(filePath));

                // The three requests run strictly in order: create the resource, get a session
                // key, then send a message that refers to the resource.
                await resourceObj.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
                if (resourceObj.ResultCode != 200)
                {
                    pi.Cancel();
                    Toast.MakeText(ThisActivity, "شکست فرایند. کد شکست: " + resourceObj.ResultCode, ToastLength.Long).Show();
                }
                else
                {
                    // A 200 response with no resource name is still treated as a failure, so the
                    // toast shows code 200.
                    if (String.IsNullOrEmpty(resourceObj.Out.postresname))
                    {
                        pi.Cancel();
                        Toast.MakeText(ThisActivity, "شکست فرایند. کد شکست: " + resourceObj.ResultCode, ToastLength.Long).Show();
                    }
                    else
                    {
                        pi.ResetMessage("ارسال پیغام پستی");

                        //دریافت کلید جلسه
                        InitPublicMsg initPublicMsg = new InitPublicMsg(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);
                        await initPublicMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
                        if (initPublicMsg.ResultCode == 200)
                        {
                            pi.ResetMessage("در حال ارسال پیغام پستی");

                            SendPublicMsg publicMsg = new SendPublicMsg(appState.ApiUrl, appState.AppInternalVersion, appState.InstCode);

                            string pass = string.Format("<SESSION_SECRET_PREFIX>{0}<SESSION_SECRET_SUFFIX>", initPublicMsg.Out.sessionkey);

                            // The session key from InitPublicMsg is wrapped in the format string
                            // and passed through Utils.EncryptSessionString to form the header.
                            publicMsg.In.msgHeader = Utils.EncryptSessionString(pass);
                            publicMsg.In.msgType = "2";

                            // postresname from the first request ties this message to the uploaded
                            // file.
                            publicMsg.In.msgResId = resourceObj.Out.postresname;
                            publicMsg.In.msgResName = fileName;
                            publicMsg.In.msgResSize = Utils.GetFileSizeInWord(fileInfo.Length);

                            publicMsg.In.msgTextB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(this.txt));

                            await publicMsg.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);

                            pi.Cancel();
                            // The temp copy is removed whatever the send result, once all three
                            // requests have been made.
                            if (System.IO.File.Exists(filePath))
                            {
                                System.IO.File.Delete(filePath);
                            }

                            if (publicMsg.ResultCode == 200)
                            {
                                Toast.MakeText(ThisActivity.Application, "ارسال پیغام پستی موفق صورت پذیرفت", ToastLength.Short).Show();
                            }
                            else
                            {
                                Toast.MakeText(ThisActivity, "شکست فرایند. کد شکست: " + publicMsg.ResultCode, ToastLength.Long).Show();
                            }

                            // The activity closes after the send attempt, whether or not it
                            // succeeded.
                            ThisActivity.Finish();
                        }
                        else
                        {
                            pi.Cancel();
                            Toast.MakeText(ThisActivity, "شکست فرایند. کد شکست: " + initPublicMsg.ResultCode, ToastLength.Long).Show();
                        }
                    }
                }
            }
            else
            {
                Toast.MakeText(ThisActivity.Application, "حجم فایل در حال ارسال، بیشتر از ده مگابایت است. انتقال فایل متوقف شد", ToastLength.Long).Show();
                System.IO.File.Delete(filePath);
            }
        }
    }
}
