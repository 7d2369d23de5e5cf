/*
 * Android application entry point: at construction it registers a factory for the
 * device-installation service, then hands MAUI app creation to MauiProgram.
 */
using Android.App;
using Android.Runtime;
using ZennoRa.Services;
using ZennoRa.Droid.Services;
using AndroidX.AppCompat.App;
using Android.Views;
using Android.Graphics;

namespace ZennoRa
{
    [Application]
    public class MainApplication : MauiApplication
    {
		public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
            Bootstrap.Begin(() => new DeviceInstallationService());            
            // ModeNightNo keeps the app in the light theme whatever the system dark-mode setting
            // is.
            AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;            

        }

        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
