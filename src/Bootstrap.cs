/*
 * Registers service factories in ServiceContainer at startup: the caller's device installation
 * factory, plus the push notification action and registration services, the latter built from
 * Config's endpoint and API key.
 */
using System;
using ZennoRa.Services;

namespace ZennoRa
{
    public static class Bootstrap
    {
        public static void Begin(Func<IDeviceInstallationService> deviceInstallationService)
        {
            ServiceContainer.Register(deviceInstallationService);
            ServiceContainer.Register<IPushNotificationActionService>(() => new PushNotificationActionService());
            ServiceContainer.Register<INotificationRegistrationService>(() => new NotificationRegistrationService(Config.BackendServiceEndpoint, Config.ApiKey));
        }
    }
}
