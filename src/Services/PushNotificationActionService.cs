using ZennoRa.Models;

namespace ZennoRa.Services;

/// <summary>
/// Turns the data of a document push (company, document, history status, document type,
/// notification status, owner) into the app's action: ActionTriggered with a
/// PushNotificationModel, which StartPage stores in NotificationStructure.
/// </summary>
public class PushNotificationActionService : IPushNotificationActionService
{
    public event EventHandler<PushNotificationModel>? ActionTriggered = delegate { };

    /// <summary>
    /// Every listener is called even when one throws; their exceptions are thrown together
    /// afterwards.
    /// </summary>
    public void TriggerAction(bool appIsActive, string companyId, string documentId, string historyStatus, string documentType, string notificationStatus, string documentOwnerUserId)
    {
        var notification = new PushNotificationModel(appIsActive, companyId, documentId, historyStatus, documentType, notificationStatus, documentOwnerUserId);
        var exceptions = new List<Exception>();

        foreach (var handler in ActionTriggered?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                handler.DynamicInvoke(this, notification);
            }
            catch (Exception ex)
            {
                exceptions.Add(ex.InnerException ?? ex);
            }
        }

        if (exceptions.Any())
        {
            throw new AggregateException(exceptions);
        }
    }
}
