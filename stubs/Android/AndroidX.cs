// Stands in for AndroidX.Core as the app calls it: FileProvider (content uris for the app's files)
// and FingerprintManagerCompat (the phone's fingerprint sensor, as the device is set).
using Android.Content;

namespace AndroidX.Core.Content
{
    /// <summary>Shares the app's files with other apps through content uris.</summary>
    public class FileProvider : ContentProvider
    {
        /// <summary>content://authority/root/&lt;absolute path&gt;, which the content resolver opens again.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var builder = new UriBuilder("content", authority) { Path = "/root" + file.AbsolutePath };
            return Android.Net.Uri.Parse(builder.Uri.AbsoluteUri);
        }
    }
}

namespace Android.Content
{
    /// <summary>The base of content providers.</summary>
    public abstract class ContentProvider : Java.Lang.Object
    {
    }
}

namespace AndroidX.Core.Hardware.Fingerprint
{
    /// <summary>The fingerprint sensor.</summary>
    public class FingerprintManagerCompat : Java.Lang.Object
    {
        /// <summary>The phone's setting: whether it has a fingerprint sensor.</summary>
        public static bool DeviceHardwareDetected { get; set; } = true;

        /// <summary>The phone's setting: whether a fingerprint is enrolled.</summary>
        public static bool DeviceHasEnrolledFingerprints { get; set; } = true;

        public static FingerprintManagerCompat From(Context context) => new FingerprintManagerCompat();

        public bool IsHardwareDetected => DeviceHardwareDetected;

        public bool HasEnrolledFingerprints => DeviceHasEnrolledFingerprints;
    }
}
