/*
 * Triggers an action from one notification, given six string fields and the appIsActive flag.
 */
namespace ZennoRa.Services;

public interface INotificationActionService
{
    void TriggerAction(
        bool appIsActive,
        string companyId,
        string documentId,
        string historyStatus,
        string documentType,
        string notificationStatus,
        string documentOwnerUserId
    );
}
