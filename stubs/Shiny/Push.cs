// Stands in for Shiny.Push (Shiny's push notifications): IPushDelegate, PushNotification,
// IPushManager.RequestAccess and PushAccessState. PushManager answers as the device is set.
namespace Shiny.Push
{
    /// <summary>A received push message; Data holds its key/value payload.</summary>
    public record PushNotification(IDictionary<string, string> Data);

    /// <summary>What the app implements to hear of push messages.</summary>
    public interface IPushDelegate
    {
        /// <summary>The user opened the app from the notification.</summary>
        Task OnEntry(PushNotification notification);

        /// <summary>A message arrived.</summary>
        Task OnReceived(PushNotification notification);
    }

    /// <summary>The result of asking for push access.</summary>
    public record PushAccessState(AccessState Status, string RegistrationToken);

    public interface IPushManager
    {
        Task<PushAccessState> RequestAccess(CancellationToken cancelToken = default);
    }

    /// <summary>
    /// The device's push service: it grants or refuses access as set in DeviceAccess and hands out
    /// DeviceToken when access is Available.
    /// </summary>
    public class PushManager : IPushManager
    {
        /// <summary>What the device answers to a request for push access (default Available).</summary>
        public static AccessState DeviceAccess { get; set; } = AccessState.Available;

        /// <summary>The device's registration token (default a generated one).</summary>
        public static string DeviceToken { get; set; } = Guid.NewGuid().ToString("N");

        public Task<PushAccessState> RequestAccess(CancellationToken cancelToken = default)
        {
            var access = DeviceAccess;
            return Task.FromResult(new PushAccessState(access, access == AccessState.Available ? DeviceToken : null));
        }
    }
}
