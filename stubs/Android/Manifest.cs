// Stands in for .NET for Android's manifest pieces as the app names them: JniHandleOwnership, the
// [Application], [Activity], [Service] and [IntentFilter] attributes that would generate
// AndroidManifest.xml, Android.Manifest.Permission, and the Android.Content.PM enums and package
// records (PackageManager, PackageInfo, ResolveInfo).
using Android.Content;

namespace Android.Runtime
{
    /// <summary>How a Java handle is owned when a .NET peer is made for it.</summary>
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
        DoNotRegister = 16,
    }
}

namespace Android
{
    /// <summary>Names of Android permissions.</summary>
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadMediaImages = "android.permission.READ_MEDIA_IMAGES";
            public const string ReadMediaVideo = "android.permission.READ_MEDIA_VIDEO";
            public const string ReadMediaAudio = "android.permission.READ_MEDIA_AUDIO";
        }
    }
}

namespace Android.App
{
    /// <summary>Marks the application class in the manifest.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    /// <summary>Declares an activity in the manifest.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public bool Exported { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    /// <summary>Declares a service in the manifest.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    /// <summary>Declares which intents an activity or service receives.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MatchDefaultOnly = 0x10000,
    }

    /// <summary>The installed packages, as far as the app asks about them.</summary>
    public class PackageManager : Java.Lang.Object
    {
        private readonly Context context;

        internal PackageManager(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// This app's own package: its version name is the app assembly's four-part version, as
        /// the manifest's versionName would be.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != context.PackageName)
                throw new NameNotFoundException(packageName);
            var version = Android.App.Application.AppAssembly.GetName().Version ?? new Version(1, 0, 0, 0);
            return new PackageInfo { PackageName = packageName, VersionName = version.ToString() };
        }

        /// <summary>The activities of other apps that take the intent: the device has none installed.</summary>
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags) => new List<ResolveInfo>();

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
        public ActivityInfo ActivityInfo { get; set; }
    }

    public class ActivityInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
    }
}
