/*
 * Carries the data of one push notification: whether the app was active when it arrived, the
 * company and document it concerns, three status strings and the document owner's user id.
 */
namespace ZennoRa.Models
{
    public class PushNotificationModel
    {
        /// <summary>
        /// Each argument is stored unchanged in one property, with appIsActive going to
        /// NotificationReceivedWhenAppIsActive and documentOwnerUserId going to
        /// DocumentOwnderUserId.
        /// </summary>
        public PushNotificationModel(bool appIsActive, string companyGuid, string documentId, string historyStatusEnum, string notificationDocumentType, string notificationStatus
                                        , string documentOwnerUserId)
        {
            NotificationReceivedWhenAppIsActive = appIsActive;
            CompanyGuid = companyGuid;
            DocumentId = documentId;
            HistoryStatusEnum = historyStatusEnum;
            NotificationDocumentType = notificationDocumentType;
            NotificationStatus = notificationStatus;
            DocumentOwnderUserId = documentOwnerUserId;
        }

        public bool NotificationReceivedWhenAppIsActive { get; set; }

        public string CompanyGuid { get; set; }

        public string DocumentId { get; set; }

        public string HistoryStatusEnum { get; set; }

        public string NotificationDocumentType { get; set; }

        public string NotificationStatus { get; set; }

        public string DocumentOwnderUserId { get; set; }
    }
}
