/*
 * Adds an ActionTriggered event that delivers a PushNotificationModel to subscribers.
 */
using ZennoRa.Models;

namespace ZennoRa.Services;

public interface IPushNotificationActionService : INotificationActionService
{
    event EventHandler<PushNotificationModel>? ActionTriggered;
}
