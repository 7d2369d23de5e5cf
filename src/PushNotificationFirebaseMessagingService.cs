/*
 * Handles Firebase Cloud Messaging events. A new token is stored on the device installation
 * service before a registration refresh is started. A data message that carries every expected key
 * goes to the notification action service with a flag saying whether the process was in the
 * foreground. Each service is resolved from ServiceContainer on first use and cached in its field.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using ZennoRa.Services;
using Firebase.Messaging;

namespace ZennoRa
{
    [Service(Exported = true)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class PushNotificationFirebaseMessagingService : FirebaseMessagingService
    {
        private IPushNotificationActionService _notificationActionService;
		private INotificationRegistrationService _notificationRegistrationService;
		private IDeviceInstallationService _deviceInstallationService;

		// The ??= pattern resolves the service once, so later calls reuse the same instance.
		private IPushNotificationActionService NotificationActionService =>
	        _notificationActionService ?? (_notificationActionService = ServiceContainer.Resolve<IPushNotificationActionService>());

 		private INotificationRegistrationService NotificationRegistrationService =>
			_notificationRegistrationService ?? (_notificationRegistrationService = ServiceContainer.Resolve<INotificationRegistrationService>());

		private IDeviceInstallationService DeviceInstallationService =>
			_deviceInstallationService ?? (_deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>());


		public override void OnNewToken(string token)
		{
			DeviceInstallationService.Token = token;

			// OnNewToken returns without waiting for the refresh; the continuation checks the
			// result after it completes.
			NotificationRegistrationService.RefreshRegistrationAsync().ContinueWith(task =>
			{
				if (task.IsFaulted)
					throw task.Exception;
			});
		}

		public override void OnMessageReceived(RemoteMessage message)
        {
			ActivityManager.RunningAppProcessInfo myProcess = new();
			ActivityManager.GetMyMemoryState(myProcess);
			// Only Importance.Foreground counts as foreground here; Visible or any lower
			// importance sets isInBackground.
			var isInBackground = myProcess.Importance != Importance.Foreground;


			// A message that lacks any one of the six keys is dropped without triggering an
			// action.
			if (message.Data.TryGetValue("companyGuid", out var companyGuid) && message.Data.TryGetValue("documentid", out var documentId)
				&& message.Data.TryGetValue("historyStatusEnum", out var historyStatusEnum) && message.Data.TryGetValue("notificationDocumentType", out var notificationDocType) &&
				message.Data.TryGetValue("documentOwnerUserId", out var documentOwnerUserId) && message.Data.TryGetValue("notificationStatus", out var notificationStatus))
			{

				// The first argument is true only when the process was in the foreground when the
				// message arrived.
				NotificationActionService.TriggerAction(!isInBackground, companyGuid, documentId, historyStatusEnum, notificationDocType, notificationStatus, documentOwnerUserId);

			}
		}
    }
}
