using ZennoRa.Droid.Renderers;
using ZennoRa.Droid.Services;
using ZennoRa.PushNotification;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Microsoft.Identity.Client;
using Microsoft.Maui.LifecycleEvents;
using AndroidActivity = Android.App.Activity;

namespace ZennoRa
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
#if __ANDROID__
                .ConfigureLifecycleEvents(events => events.AddAndroid(platform => platform.OnActivityResult((activity, rc, result, data) => AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(rc, result, data))))
#endif
                .ConfigureFonts(fonts =>
                    {
                        fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                        fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                    });

#if ANDROID
            builder.ConfigureMauiHandlers(handlers =>
            {
                handlers.AddHandler(typeof(Button), typeof(ListButtonRenderer));
                handlers.AddHandler(typeof(NotificationStructure), typeof(DeviceInstallationService));

                handlers.AddHandler(typeof(CustomImageView), typeof(IconViewRenderer));
                handlers.AddHandler<DatePicker, DatePickerWithFocusHandler>();
                handlers.AddHandler<TimePicker, TimePickerWithFocusHandler>();
            });
#endif
            builder.Services.AddSingleton<Interface.ILocalize, Platforms.Localize>();
            builder.ConfigureEssentials(essentials =>
            {
                essentials.AddAppAction("quickimage", DalrodexResources.AppAction_QuickImage_Title, icon: "camera_quickexpense")
                    .OnAppAction(App.HandleAppActions);
            });

            return builder.Build();
        }
    }
}
