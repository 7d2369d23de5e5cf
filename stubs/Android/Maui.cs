// Stands in for .NET MAUI's Android-only types that the app derives from or calls:
// Microsoft.Maui.MauiApplication (OnCreate builds the MauiApp and resolves the App, as on a phone),
// Microsoft.Maui.MauiAppCompatActivity, Microsoft.Maui.Platform.ColorExtensions.ToPlatform and
// KeyboardExtensions, and the compatibility renderers (ViewRenderer, ButtonRenderer, ExportRenderer,
// ToAndroid).
using System.ComponentModel;
using Android.Content;
using Android.OS;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    /// <summary>
    /// The MAUI app's Android Application. OnCreate builds the MauiApp through CreateMauiApp, keeps
    /// it, makes this the current platform application and resolves the IApplication (the app's App),
    /// so that the device can then create the window from Current.Application.
    /// </summary>
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
            : base(handle, ownership)
        {
            Current = this;
        }

        public static MauiApplication Current { get; private set; }

        /// <summary>The MauiApp that CreateMauiApp built.</summary>
        public MauiApp MauiApp { get; private set; }

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            IPlatformApplication.Current = this;
            MauiApp = CreateMauiApp();
            Services = MauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    /// <summary>The MAUI app's Android activity, which hosts the app's window.</summary>
    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>The window's navigation takes the back press first; if it does not, the activity finishes.</summary>
        public override void OnBackPressed()
        {
            var window = IPlatformApplication.Current?.Application?.Windows.FirstOrDefault();
            if (window != null && window.BackButtonClicked())
                return;
            base.OnBackPressed();
        }
    }
}

namespace Microsoft.Maui.Platform
{
    /// <summary>MAUI's soft-keyboard helpers for native views (the app only names the class).</summary>
    public static class KeyboardExtensions
    {
    }

    /// <summary>MAUI colours as Android colours.</summary>
    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToPlatform(this Microsoft.Maui.Graphics.Color color)
        {
            color.ToRgba(out byte r, out byte g, out byte b, out byte a);
            return new global::Android.Graphics.Color(r, g, b, a);
        }
    }
}

namespace Microsoft.Maui.Controls
{
    /// <summary>Registers a compatibility renderer for a control type.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            Handler = handler;
            Target = target;
        }

        public Type Handler { get; }

        public Type Target { get; }
    }
}

namespace Microsoft.Maui.Controls.Handlers.Compatibility
{
    using Microsoft.Maui.Controls.Platform;

    /// <summary>A compatibility renderer: a control's element and its native view.</summary>
    public abstract class ViewRenderer<TElement, TPlatformView> : global::Android.Views.View
        where TElement : Microsoft.Maui.Controls.View
        where TPlatformView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        public TPlatformView Control { get; private set; }

        protected bool AutoPackage { get; set; } = true;

        /// <summary>Sets the element the renderer shows, as the handler does when the control appears.</summary>
        public void SetElement(TElement element)
        {
            var old = Element;
            if (old != null)
                old.PropertyChanged -= OnElementPropertyChanged;
            Element = element;
            if (element != null)
                element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected void SetNativeControl(TPlatformView control) => Control = control;
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android
{
    /// <summary>MAUI colours as Android colours (the compatibility form).</summary>
    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Microsoft.Maui.Graphics.Color color) =>
            Microsoft.Maui.Platform.ColorExtensions.ToPlatform(color);
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android.AppCompat
{
    /// <summary>The compatibility renderer of a Button.</summary>
    public class ButtonRenderer : Microsoft.Maui.Controls.Handlers.Compatibility.ViewRenderer<Microsoft.Maui.Controls.Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(Microsoft.Maui.Controls.Platform.ElementChangedEventArgs<Microsoft.Maui.Controls.Button> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement == null && e.NewElement != null)
                SetNativeControl(new global::Android.Widget.Button(Context));
        }
    }
}

namespace Android.Widget
{
    /// <summary>A native button.</summary>
    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }
}
