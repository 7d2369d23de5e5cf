using Android.Gms.Common;
using ZennoRa.Models;
using ZennoRa.Services;
using static Android.Provider.Settings;

namespace ZennoRa.Droid.Services
{
    /// <summary>
    /// This Android device as a push installation: its Android id, platform "fcm" and the
    /// Firebase token that OnTokenSuccessListener / the messaging service hand in through Token.
    /// </summary>
    public class DeviceInstallationService : IDeviceInstallationService
    {
        public string Token { get; set; }

        /// <summary>
        /// Push needs Google Play services on the device.
        /// </summary>
        public bool NotificationsSupported
            => GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Android.App.Application.Context) == ConnectionResult.Success;

        public string GetDeviceId()
            => Secure.GetString(Android.App.Application.Context.ContentResolver, Secure.AndroidId);

        public DeviceInstallation GetDeviceInstallation(params string[] tags)
        {
            if (!NotificationsSupported)
            {
                throw new Exception(GetPlayServicesAvailabilityErrorMessage());
            }

            if (string.IsNullOrWhiteSpace(Token))
            {
                throw new Exception("Unable to resolve token for FCM");
            }

            var installation = new DeviceInstallation
            {
                InstallationId = GetDeviceId(),
                Platform = "fcm",
                PushChannel = Token
            };

            installation.Tags.AddRange(tags ?? Array.Empty<string>());

            return installation;
        }

        string GetPlayServicesAvailabilityErrorMessage()
        {
            var resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Android.App.Application.Context);

            return "This device is not supported: Google Play services are not available (" + resultCode + ")";
        }
    }
}
