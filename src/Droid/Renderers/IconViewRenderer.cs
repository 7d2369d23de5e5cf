/*
 * Shows a CustomImageView on Android as a native ImageView whose picture is a drawable resource
 * found by the file name in Source, tinted with the Foreground color. OnElementChanged creates the
 * native view on first attach and then draws it. A later change to Source or Foreground redraws
 * it. UpdateBitmap does nothing after disposal, with no element, or with a blank source.
 */
using Android.App;
using Android.Content;
using ZennoRa.Custom_Controls;
using ZennoRa.Droid.Renderers;
using Android.Graphics;
using Microsoft.Maui.Controls.Handlers.Compatibility;
using Microsoft.Maui.Platform;

namespace ZennoRa.Droid.Renderers
{
    public class IconViewRenderer : ViewRenderer<CustomImageView, Android.Widget.ImageView>
    {
        /// <summary>
        /// Set once in Dispose; UpdateBitmap checks it so a late property change never draws into a
        /// disposed renderer.
        /// </summary>
        private bool _isDisposed;

        public IconViewRenderer(Context context) : base(context)
        {
            // Turns off the base class's automatic packaging of child renderers; the native
            // control is a lone ImageView.
            AutoPackage = false;
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so the base disposal runs only once.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            base.Dispose(disposing);
        }

        protected override void OnElementChanged(Microsoft.Maui.Controls.Platform.ElementChangedEventArgs<CustomImageView> e)
        {
            base.OnElementChanged(e);

            // A null OldElement means the first attach, so the ImageView is created only once per
            // renderer and kept when the element is swapped.
            if (e.OldElement == null)
            {
                SetNativeControl(new Android.Widget.ImageView(Context));
            }

            UpdateBitmap(e.OldElement);
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == CustomImageView.SourceProperty.PropertyName)
            {
                UpdateBitmap();
            }
            else if (e.PropertyName == CustomImageView.ForegroundProperty.PropertyName)
            {
                UpdateBitmap();
            }
        }

        private void UpdateBitmap(CustomImageView previous = null)
        {
           // Resources are matched by bare name, e.g. a Source of "icons/star.png" gives "star".
           var resourceName = System.IO.Path.GetFileNameWithoutExtension(Element?.Source);

            if (!_isDisposed && Element != null && !string.IsNullOrWhiteSpace(Element.Source))
            {

                Context context = Android.App.Application.Context;
                int drawableResId = Android.App.Application.Context.Resources.GetIdentifier(resourceName, "drawable", Android.App.Application.Context.PackageName);
                // Mutate gives this drawable its own state, so the filter and alpha below don't
                // alter other users of the same resource.
                var drawable =  context.Resources.GetDrawable(drawableResId).Mutate();
                // Using the same color as multiplier and addend pushes every pixel's color to the
                // foreground, e.g. with red both black and white pixels come out red. The filter
                // leaves alpha alone, so the icon keeps its shape.
                drawable.SetColorFilter(new LightingColorFilter(Element.Foreground.ToPlatform(), Element.Foreground.ToPlatform()));
                // The platform color's alpha is 0–255, the same range as Drawable.Alpha, so a
                // half-transparent foreground fades the whole icon.
                drawable.Alpha = (int) Element.Foreground.ToPlatform().A;

                // Notifying the element of a platform size change makes layout re-measure for the
                // new drawable's size.
                Control.SetImageDrawable(drawable);
                ((IVisualElementController) Element).PlatformSizeChanged();
            }
        }
    }
}
