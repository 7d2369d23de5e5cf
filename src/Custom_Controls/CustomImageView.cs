/*
 * Declares two bindable properties on a plain View: a Foreground color and an image Source held as
 * a string. Both bind one-way by default, and the CLR properties only wrap GetValue and SetValue.
 * Nothing in this class reads either value.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using static Android.Graphics.Drawables.BitmapDrawable;
using Image = Microsoft.Maui.Controls.Image;

namespace ZennoRa.Custom_Controls
{
    public class CustomImageView : Microsoft.Maui.Controls.View
    {
        /// <summary>
        /// The default is null, because Microsoft.Maui.Graphics.Color is a class.
        /// </summary>
        public static readonly BindableProperty ForegroundProperty = BindableProperty.Create(
          propertyName: "Foreground",
          returnType: typeof(Microsoft.Maui.Graphics.Color),
          declaringType: typeof(CustomImageView),
          defaultValue: default(Microsoft.Maui.Graphics.Color),
          defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Typed as string rather than ImageSource, so whatever consumes it must resolve the string
        /// itself.
        /// </summary>
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(
          propertyName: "Source",
          returnType: typeof(string),
          declaringType: typeof(CustomImageView),
          defaultValue: default(string),
          defaultBindingMode: BindingMode.OneWay);

        public CustomImageView()
        {
        }

        public Microsoft.Maui.Graphics.Color Foreground
        {
            get
            {
                return (Microsoft.Maui.Graphics.Color)GetValue(ForegroundProperty);
            }

            set
            {
                SetValue(ForegroundProperty, value);
            }
        }

        public string Source
        {
            get
            {
                return (string)GetValue(SourceProperty);
            }

            set
            {
                SetValue(SourceProperty, value);
            }
        }
    }
}
