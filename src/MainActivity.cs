using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using AndroidX.Core.Content;
using Microsoft.Identity.Client;
using Plugin.Fingerprint;
using System.Globalization;
using ZennoRa.Services;
using Android.Graphics;
using ExifLib;
using CommunityToolkit.Mvvm.Messaging;

namespace ZennoRa;

[Activity(Theme = "@style/AppTheme.Base",
	MainLauncher = true,
	LaunchMode = LaunchMode.SingleTask,
	Exported = true,
	ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.UiMode | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.Density
	, ScreenOrientation = ScreenOrientation.Portrait)]

//for quick tile
[IntentFilter(new string[] { "ACTION_XE_APP_ACTION" }, Categories = new string[] { "android.intent.category.DEFAULT" })]


//for Notificationing...
[IntentFilter(new string[] { "SHINY_PUSH_NOTIFICATION_CLICK" }, Categories = new string[] { "android.intent.category.DEFAULT" })]

//for extenal pdf docket
[IntentFilter(new string[] { Android.Content.Intent.ActionSend }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "application/pdf")]
//for msword
[IntentFilter(new string[] { Android.Content.Intent.ActionSend }, Categories = new string[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "application/msword")]
//for Application/vnd.openxmlformats-officedocument.wordprocessingml.document (.docx) Microsoft Word (OpenXML)
[IntentFilter(new string[] { Android.Content.Intent.ActionSend }, Categories = new string[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document")]
//for Application/vnd.ms-excel (.xls) Microsoft Excel
[IntentFilter(new string[] { Android.Content.Intent.ActionSend }, Categories = new string[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "application/vnd.ms-excel")]
//for Application/vnd.openxmlformats-officedocument.spreadsheetml.sheet (.xlsx) Microsoft Excel (OpenXML)
[IntentFilter(new string[] { Android.Content.Intent.ActionSend }, Categories = new string[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")]
//for JPG
[IntentFilter(new string[] { Android.Content.Intent.ActionSend }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "image/jpg")]
//for PNG
[IntentFilter(new string[] { Android.Content.Intent.ActionSend }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "image/png")]
[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "application/pdf")]
[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "application/msword")]
[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document")]
[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "application/vnd.ms-excel")]
[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")]
[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "image/jpg")]
[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories = new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataMimeType = "image/png")]
[IntentFilter(new[] { "OPEN_ACTIVITY_1" }, Categories = new[] { Android.Content.Intent.CategoryDefault })]
public class MainActivity : MauiAppCompatActivity
{
	public static byte[] incomingFileArray;
    private IPushNotificationActionService _notificationActionService;
    private IDeviceInstallationService _deviceInstallationService;

    private IPushNotificationActionService NotificationActionService =>
        _notificationActionService ?? (_notificationActionService = ServiceContainer.Resolve<IPushNotificationActionService>());

    private IDeviceInstallationService DeviceInstallationService =>
        _deviceInstallationService ?? (_deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>());

    // The pages' "BackButtonStatus" blocks still open (each page's re-enable lifts its own block) and the
    // text of the latest block: Back is refused while any block is open.
    private int openBackButtonBlocks;
    private string backButtonBlockedMessage = string.Empty;

    protected override void OnCreate(Bundle? savedInstanceState)
	{
        // for finger print
        CrossFingerprint.SetCurrentActivityResolver(() => this);

        WeakReferenceMessenger.Default.Register<MessageContainer, string>(this, "BackButtonStatus", (sender, msg) => OnBackButtonStatus(msg));

        if (Intent != null)
		{
			//from extenal app
			SendIncomingDocToApp(Intent);

			//from push notifications
			ProcessNotificationActions(Intent);
		}

		base.OnCreate(savedInstanceState);
	}

	//to minimize black bar when exit google/microsoft login
	protected override void OnResume()
	{
		base.OnResume();
#if ANDROID
		Platform.OnResume(this);
#endif
	}

	//for quick button
	protected override void OnNewIntent(Intent intent)
	{
		string data = intent == null || intent.Extras == null ? string.Empty : intent.Extras.GetString("quickimage");

        SendIncomingDocToApp(intent);

		//from push notifications
		ProcessNotificationActions(intent);
	}

	private void SendIncomingDocToApp(Intent intent)
	{
		if (intent == null) return;
		string action = intent.Action;
		string type = intent.Type;
		if (action == "ACTION_XE_APP_ACTION")
		{
			App.ForcedPressCaptureImage();            
		}
		else if (Intent.ActionSend.Equals(action) && type != null)
		{
			Android.Net.Uri Quri = intent.GetParcelableExtra(Android.Content.Intent.ExtraStream) as Android.Net.Uri;
			if (Quri == null) return;

			if (intent.Extras != null)
			{
				if (intent.Extras.HasFileDescriptors)
				{					
					var fd = ContentResolver.OpenFileDescriptor(Quri, "r");					
				}
			}

			var Qinp = ContentResolver.OpenInputStream(Quri);

			byte[] dataBytes = null;
			using (var stream = new MemoryStream())
			{
				Qinp.CopyTo(stream);
				dataBytes = stream.ToArray();

				string incomingFileType = string.Empty;

				incomingFileType = IncomingFileHandler(incomingFileType, dataBytes, type);

				App.SetIncomingFile(dataBytes, incomingFileType);
			}
		}
		else if (Android.Content.Intent.ActionView.Equals(action) && type != null)
		{
			Android.Net.Uri uri = intent.Data;

			if (intent.Extras != null)
			{
				if (intent.Extras.HasFileDescriptors)
				{
					var fd = ContentResolver.OpenFileDescriptor(uri, "r");
				}
			}

			var inp = ContentResolver.OpenInputStream(uri);

			byte[] dataBytes = null;
			using (var stream = new MemoryStream())
			{
				inp.CopyTo(stream);
				dataBytes = stream.ToArray();

				string incomingFileType = string.Empty;

				incomingFileType = IncomingFileHandler(incomingFileType, dataBytes, type);

				App.SetIncomingFile(dataBytes, incomingFileType);
			}
		}

	}


	private string ReadImageType(byte[] image)
	{
		string type = string.Empty;

		try
		{
			if (image != null && image.Length >= 4)
			{
				// PNG signature: 89 50 4E 47 0D 0A 1A 0A
				if (image.Length >= 8 &&
					image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47 &&
					image[4] == 0x0D && image[5] == 0x0A && image[6] == 0x1A && image[7] == 0x0A)
				{
					return "PNG";
				}
				// JPEG signatures: 
				// FF D8 FF E0 (JPEG/JFIF), FF D8 FF E1 (JPEG/Exif), FF D8 FF E2, etc.
				if (image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF)
				{
					// Byte 3 usually identifies the application marker, but not strictly necessary:
					// If you want, you can compare image[3] to 0xE0, 0xE1, 0xE2, etc.
					return "JPG";
				}

				return "JPG";
			}
		}
		catch
		{
			return string.Empty;
		}

		return string.Empty;
	}

	private string IncomingFileHandler(string incomingFileType, byte[] dataBytes, string intentDataType)
	{
		if (dataBytes != null && dataBytes.Length > 0)
		{
			incomingFileArray = dataBytes;

			if (intentDataType.StartsWith("image", true, CultureInfo.CurrentCulture))
			{
				incomingFileType = ReadImageType(dataBytes);
			}
			else if (intentDataType.EndsWith("pdf", true, CultureInfo.CurrentCulture))
				incomingFileType = "PDF";
			else if (intentDataType.EndsWith("application/msword", true, CultureInfo.CurrentCulture))
				incomingFileType = "DOC";
			else if (intentDataType.EndsWith("application/vnd.openxmlformats-officedocument.wordprocessingml.document", true, CultureInfo.CurrentCulture))
				incomingFileType = "DOCX";
			else if (intentDataType.EndsWith("application/vnd.ms-excel", true, CultureInfo.CurrentCulture))
				incomingFileType = "XLS";
			else if (intentDataType.EndsWith("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", true, CultureInfo.CurrentCulture))
				incomingFileType = "XLSX";
		}
		else
		{
			incomingFileArray = null;
		}

		return incomingFileType;
	}

	public void OnNewToken(string token)
	{
		DeviceInstallationService.Token = token;
	}

	private void OnBackButtonStatus(MessageContainer status)
	{
		if (status.isAllowed)
		{
			openBackButtonBlocks = Math.Max(0, openBackButtonBlocks - 1);
			return;
		}
		openBackButtonBlocks++;
		backButtonBlockedMessage = status.messageStr;
	}

	public override void OnBackPressed()
	{
		if (openBackButtonBlocks > 0)
		{
			if (!string.IsNullOrEmpty(backButtonBlockedMessage))
				Android.Widget.Toast.MakeText(this, backButtonBlockedMessage, Android.Widget.ToastLength.Short).Show();
			return;
		}
		base.OnBackPressed();
	}

    //firebase push notificaion when app background status.
    private void ProcessNotificationActions(Intent? intent)
    {
        if (intent == null)
            return;

        try
        {
            var companyGuid = intent.GetStringExtra("companyGuid");
            var documentId = intent.GetStringExtra("documentid");
            var historyStatusEnum = intent.GetStringExtra("historyStatusEnum");
            var notificationDocumentType = intent.GetStringExtra("notificationDocumentType");
            var notificationStatus = intent.GetStringExtra("notificationStatus");
            var documentOwnerUserId = intent.GetStringExtra("documentOwnerUserId");

            if (!string.IsNullOrEmpty(documentId))
            {
                NotificationActionService.TriggerAction(false, companyGuid, documentId, historyStatusEnum, notificationDocumentType, notificationStatus, documentOwnerUserId);
            }
        }
        catch (Exception ex)
        {
        }           
    }
}
