/*
 * Registers, deregisters and refreshes the device's notification registration; tags are optional.
 */
namespace ZennoRa.Services;

public interface INotificationRegistrationService
{
    Task DeregisterDeviceAsync();

    Task RegisterDeviceAsync(params string[] tags);

    Task RefreshRegistrationAsync();
}
