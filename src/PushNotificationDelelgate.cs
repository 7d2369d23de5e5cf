using ZennoRa.Models;
using ZennoRa.PushNotification;
using Shiny.Push;

namespace ZennoRa
{
    public class PushNotificationDelelgate : IPushDelegate
    {
        public async Task OnEntry(Shiny.Push.PushNotification notification)
        {     
            bool isForeground = false;

#if ANDROID
            try
            {
                Android.App.ActivityManager.RunningAppProcessInfo appProcessInfo = new();
                Android.App.ActivityManager.GetMyMemoryState(appProcessInfo);

                isForeground = appProcessInfo.Importance == Android.App.Importance.Foreground ||
                appProcessInfo.Importance == Android.App.Importance.Visible;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
#endif

            if (notification != null)
            {
                if (notification.Data.TryGetValue("companyGuid", out var companyGuid) && 
                notification.Data.TryGetValue("documentid", out var documentId)
                && notification.Data.TryGetValue("historyStatusEnum", out var historyStatusEnum) && notification.Data.TryGetValue("notificationDocumentType", out var notificationDocType) &&
                notification.Data.TryGetValue("documentOwnerUserId", out var documentOwnerUserId) && notification.Data.TryGetValue("notificationStatus", out var notificationStatus))
                {
                    NotificationStructure.SetPushNotificationData(isForeground, companyGuid, documentId, historyStatusEnum, notificationDocType, notificationStatus, documentOwnerUserId);
                }
            }
        }

        public async Task OnNewToken(string token)
        {
        }

        public async Task OnUnRegistered(string token)
        {
        }

        public async Task OnReceived(Shiny.Push.PushNotification notification)
        {
            bool isForeground = false;

#if ANDROID
            try
            {
                Android.App.ActivityManager.RunningAppProcessInfo appProcessInfo = new();
                Android.App.ActivityManager.GetMyMemoryState(appProcessInfo);

                isForeground = appProcessInfo.Importance == Android.App.Importance.Foreground ||
                appProcessInfo.Importance == Android.App.Importance.Visible;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
#endif

            if (notification != null)
            {
                if (notification.Data.TryGetValue("companyGuid", out var companyGuid) &&
                notification.Data.TryGetValue("documentid", out var documentId)
                && notification.Data.TryGetValue("historyStatusEnum", out var historyStatusEnum) && notification.Data.TryGetValue("notificationDocumentType", out var notificationDocType) &&
                notification.Data.TryGetValue("documentOwnerUserId", out var documentOwnerUserId) && notification.Data.TryGetValue("notificationStatus", out var notificationStatus))
                {
                    NotificationStructure.SetPushNotificationData(isForeground, companyGuid, documentId, historyStatusEnum, notificationDocType, notificationStatus, documentOwnerUserId);
                }
            }
        }

        public async Task OnTokenRefreshed(string token)
        {
        }

        public event EventHandler<PushNotificationModel> ActionTriggered = (sendingClass, pushnotificationclass) => { };
    }
}
