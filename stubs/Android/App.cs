// Stands in for Android.App (Application, Activity, Service, ActivityManager, KeyguardManager) and
// AndroidX.AppCompat.App (AppCompatActivity, AppCompatDelegate) as the app calls them. The
// Perform* methods are the framework's side of an activity's life: the device calls them as
// Android would.
using System.Reflection;
using Android.Content;
using Android.OS;

namespace Android.App
{
    /// <summary>The app's process-wide context.</summary>
    public class Application : ContextWrapper
    {
        private static Application current;

        public Application()
        {
            current = this;
        }

        public Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
            current = this;
        }

        /// <summary>The application context: the app's Application once it exists.</summary>
        public static Android.Content.Context Context => current ??= new Application();

        /// <summary>The assembly of the app's Application class (its manifest, in effect).</summary>
        internal static Assembly AppAssembly => (current?.GetType() ?? typeof(Application)).Assembly;

        /// <summary>The package name, as a MAUI project derives it: com.companyname.&lt;app&gt;.</summary>
        internal static string AppPackageName => "com.companyname." + AppAssembly.GetName().Name.ToLowerInvariant();

        public virtual void OnCreate()
        {
        }
    }

    /// <summary>A screen of the app.</summary>
    public class Activity : ContextWrapper
    {
        private static int resumedCount;
        private bool resumed;

        public Intent Intent { get; set; }

        public bool IsFinishing { get; private set; }

        internal static bool AnyResumed => resumedCount > 0;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void Finish()
        {
            IsFinishing = true;
            PerformPause();
        }

        /// <summary>Finishes this activity and those below it in the task.</summary>
        public void FinishAffinity() => Finish();

        /// <summary>The framework creates the activity with its starting intent.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>The framework brings the activity to the front.</summary>
        public void PerformResume()
        {
            if (!resumed)
            {
                resumed = true;
                Interlocked.Increment(ref resumedCount);
            }
            OnResume();
        }

        /// <summary>The activity leaves the front (home button, another app).</summary>
        public void PerformPause()
        {
            if (resumed)
            {
                resumed = false;
                Interlocked.Decrement(ref resumedCount);
            }
            OnPause();
        }

        /// <summary>A new intent reaches the running single-task activity.</summary>
        public void PerformNewIntent(Intent intent)
        {
            Intent = intent;
            OnNewIntent(intent);
        }
    }

    /// <summary>A background service.</summary>
    public class Service : ContextWrapper
    {
    }

    /// <summary>How important a process is to the user.</summary>
    public enum Importance
    {
        Foreground = 100,
        Visible = 200,
        Service = 300,
        Cached = 400,
    }

    /// <summary>Reports this process's state: foreground while one of its activities is resumed.</summary>
    public class ActivityManager : Java.Lang.Object
    {
        public static void GetMyMemoryState(RunningAppProcessInfo outState)
        {
            outState.Importance = Activity.AnyResumed ? Importance.Foreground : Importance.Cached;
        }

        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public Importance Importance { get; set; }
        }
    }

    /// <summary>The lock screen.</summary>
    public class KeyguardManager : Java.Lang.Object
    {
        /// <summary>The phone's setting: whether a screen lock (PIN, pattern, password) is set.</summary>
        public static bool DeviceKeyguardSecure { get; set; } = true;

        public bool IsKeyguardSecure => DeviceKeyguardSecure;
    }
}

namespace AndroidX.AppCompat.App
{
    /// <summary>An activity with the AppCompat theme support.</summary>
    public class AppCompatActivity : Android.App.Activity
    {
    }

    /// <summary>App-wide AppCompat settings.</summary>
    public static class AppCompatDelegate
    {
        public const int ModeNightFollowSystem = -1;
        public const int ModeNightNo = 1;
        public const int ModeNightYes = 2;

        public static int DefaultNightMode { get; set; } = ModeNightFollowSystem;
    }
}
