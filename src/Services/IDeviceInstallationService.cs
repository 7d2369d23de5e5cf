/*
 * Describes a device: its id, a settable token, a support flag, and a tagged installation.
 */
using ZennoRa.Models;

namespace ZennoRa.Services;

public interface IDeviceInstallationService
{
    string GetDeviceId();

    string Token { get; set; }

    bool NotificationsSupported { get; }

    DeviceInstallation GetDeviceInstallation(params string[] tags);
}
