using Android.Content.Res;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;

namespace ZennoRa.Custom_Controls
{
    /// <summary>
    /// Switch with a fixed thumb colour; on Android a tap gesture toggles it and the track is
    /// tinted by state.
    /// </summary>
    public class RoundedSwitch : Switch
    {
        TapGestureRecognizer tapGestureRecognizer;
        bool isInitToggled;
        Color thumbColor;
        static bool switchMapperAdded;

        public RoundedSwitch(bool isToggledAtInit)
        {
            thumbColor = Color.FromRgb(232, 233, 237);
            isInitToggled = isToggledAtInit;

            // This appends to the global SwitchHandler mapper, once, and applies to every Switch.
            if (!switchMapperAdded)
            SwitchHandler.Mapper.AppendToMapping("MySwitchMapper", (handler, view) =>
            {
                // The checked state is listed first because the first matching state wins and the
                // empty state matches all.
                var checkedList = new ColorStateList(
                new int[][]
                {
                    new int[] { Android.Resource.Attribute.StateChecked }, //Checked
                    new int[] { }                                          // Default
                },
                new int[]
                {
                    Android.Graphics.Color.ParseColor("#FFFFFFFF"), //checked
                    Android.Graphics.Color.ParseColor("#FFBBBBBB")   //unchecked
                });
#if ANDROID
                handler.PlatformView.TrackTintList = checkedList;
#endif
            });
            switchMapperAdded = true;

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                tapGestureRecognizer = new TapGestureRecognizer()
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(() =>
                    {
                        this.IsToggled = !this.IsToggled;
                        // Both branches pick the same colour, so the thumb looks the same on and
                        // off.
                        this.ThumbColor = (this.IsToggled) ? thumbColor : thumbColor;
                    })
                };
                GestureRecognizers.Add(tapGestureRecognizer);

                BackgroundColor = Colors.Transparent;
                OnColor = HelperConstants.ColorForegroundBlue;
                ThumbColor = (isInitToggled) ? thumbColor : thumbColor;
                HeightRequest = 32;
            }

            else
            {
                OnColor = HelperConstants.ColorForegroundBlue;
                HeightRequest = 60;
            }
        }
    }
}
