/*
 * Holds app-wide static push-notification state: the fields of the last received notification and
 * whether this device is registered. SetPushNotificationData parses the payload strings into typed
 * properties and flags the expenses screen. The register, unregister and refresh methods call the
 * registration service, except on virtual devices or when the registration code is NotFound. They
 * record the result in PushNotificationIsRegistered and as a message on
 * App.ExpensesFolder.expenseInfoPart. The service is resolved when the class is first used, so it
 * must already be in ServiceContainer by then.
 */
using ZennoRa.Services;

namespace ZennoRa.PushNotification
{
    static internal class NotificationStructure
    {


        #region "Properties"
        public static bool NotificationReceivedWhenAppIsActive { get; set; }
        public static bool PushNotificationIsRegistered { get; set; }
        /// <summary>
        /// Set true only for a notification that arrived while the app was not active.
        /// </summary>
        public static bool PushNotificationReceived { get; set; } = false;

        public enum NotificationWebRegistrationResponseEnum
        { 
            NotCalled =0,
            RegisteredOk = 1,
            NotFound =2
        }

        /// <summary>
        /// All three service methods return early when this is NotFound; nothing in this class
        /// changes it.
        /// </summary>
        public static NotificationWebRegistrationResponseEnum PushNotificationRegistrationCode = NotificationWebRegistrationResponseEnum.NotCalled;


        public static Guid CompanyGuid { get; set; }
        public static Guid DocumentId { get; set; }
        public static int HistoryStatusEnum { get; set; }
        public static int NotificationDocumentType { get; set; }
        public static int NotificationStatus { get; set; }
        public static string DocumentOwnderUserId { get; set; }

        #endregion
        /// <summary>
        /// Resolved once during type initialization, before any member of this class first runs.
        /// </summary>
        private static INotificationRegistrationService _notificationRegistrationService = ServiceContainer.Resolve<INotificationRegistrationService>();


        public static void SetPushNotificationData(bool appIsActive, string companyId,string documentId, 
            string historyStatus, string documentType,
            string notificationStatus, string documentOwnerUserId)
        {
            // Saved so a failed parse restores the flag. Properties assigned before the failure
            // keep their new values, e.g. a bad documentType leaves the new DocumentId and
            // CompanyGuid in place.
            var oldvalue = PushNotificationReceived;
            try
            {
                NotificationReceivedWhenAppIsActive = appIsActive;

                DocumentId = Guid.Parse(documentId);
                CompanyGuid = Guid.Parse(companyId);
                // Convert.ToInt32 turns a null string into 0 rather than throwing, while
                // Guid.Parse above throws on null or malformed input.
                HistoryStatusEnum = Convert.ToInt32(historyStatus);
                NotificationDocumentType = Convert.ToInt32(documentType);
                NotificationStatus = Convert.ToInt32(notificationStatus);
                DocumentOwnderUserId = documentOwnerUserId;

                PushNotificationReceived = !appIsActive;

                if (App.ExpensesFolder != null)
                {
                    if (appIsActive)
                    {
                        App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive = true;
                    }
                    else 
                    {
                        App.ExpensesFolder.expenseInfoPart.PushNotificationReceived = true;
                    }
                }
            }
            catch 
            { 
                PushNotificationReceived = oldvalue;
            }

        }


        public async static Task RegisterPushNotificationCurrentLogin(string actualUserGuid)
        {

            // The user comparison ignores case, e.g. "abc" and "ABC" count as the same user. On a
            // successful unregister, PushNotificationIsRegistered becomes false, so the checks
            // below let registration go ahead.
            if (!string.IsNullOrEmpty(actualUserGuid) && actualUserGuid.ToUpper() != DataStructure.AppUserGuid.ToUpper())
            {
                await UnRegisterPushNotification();
            }

            if (string.IsNullOrEmpty(actualUserGuid) ||
                PushNotificationIsRegistered || 
                PushNotificationRegistrationCode == NotificationWebRegistrationResponseEnum.NotFound ||
                DeviceInfo.DeviceType == DeviceType.Virtual)
            {

                return;
            }

            // The tag is the upper-cased user GUID, the same form used in the comparison above.
            string[] tags = { actualUserGuid.ToUpper() };

            // The continuation handles the fault itself, so awaiting it completes normally and a
            // failure shows up only as the stored message.
            await _notificationRegistrationService.RegisterDeviceAsync(tags).ContinueWith(new Action<Task>((task) =>
            {
                if (task.IsFaulted)
                {
                    if (App.ExpensesFolder != null)
                        App.ExpensesFolder.expenseInfoPart.PushNotificationRegistrationFailMsg = task.Exception.Message;
                }
                else
                {
                    PushNotificationIsRegistered = true;
                    if (App.ExpensesFolder != null)
                        App.ExpensesFolder.expenseInfoPart.PushNotificationRegistationSuccessMsg = "Device registered";
                }
            }));

        }


        public async static Task UnRegisterPushNotification()
        {

            if (PushNotificationRegistrationCode == NotificationWebRegistrationResponseEnum.NotFound ||
                DeviceInfo.DeviceType == DeviceType.Virtual)
            {
                return;
            }

            // Unlike registration, this does not check PushNotificationIsRegistered, so it calls
            // the service even when the device is not marked registered.
            await _notificationRegistrationService.DeregisterDeviceAsync().ContinueWith(new Action<Task>((task) =>
            {
                if (task.IsFaulted)
                {
                    App.ExpensesFolder.expenseInfoPart.PushNotificationRegistrationFailMsg = task.Exception.Message;
                }
                else
                {
                    PushNotificationIsRegistered = false;
                    App.ExpensesFolder.expenseInfoPart.PushNotificationRegistationSuccessMsg = "Device unregistered";

                }
            }));

        }



        public async static Task RefreshRegisterPushNotification()
        {
            if (PushNotificationRegistrationCode == NotificationWebRegistrationResponseEnum.NotFound ||
                DeviceInfo.DeviceType == DeviceType.Virtual)
            {
                return;
            }

            await _notificationRegistrationService.RefreshRegistrationAsync().ContinueWith(new Action<Task>((task) =>
            {
                if (task.IsFaulted)
                {
                    // A failed refresh marks the device unregistered, so the next
                    // RegisterPushNotificationCurrentLogin tries registering again.
                    PushNotificationIsRegistered = false;
					App.ExpensesFolder.expenseInfoPart.PushNotificationRegistrationFailMsg = task.Exception.Message;
                }
                else
                {
                    PushNotificationIsRegistered = true;
					App.ExpensesFolder.expenseInfoPart.PushNotificationRegistationSuccessMsg = "Device still registered";
                }
            }));

        }

    }
}
