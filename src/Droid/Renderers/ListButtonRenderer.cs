/*
 * The assembly attribute registers this renderer for every Button, so each button's native Android
 * control is made unable to take focus.
 */
using Android.Content;
using Android.Views;
using ZennoRa.Droid.Renderers;


[assembly: ExportRenderer(typeof(Button), typeof(ListButtonRenderer))]
namespace ZennoRa.Droid.Renderers
{
    public class ListButtonRenderer : Microsoft.Maui.Controls.Compatibility.Platform.Android.AppCompat.ButtonRenderer
    {
        public ListButtonRenderer(Context context) : base(context)
        {
        }


        protected override void OnElementChanged(Microsoft.Maui.Controls.Platform.ElementChangedEventArgs<Microsoft.Maui.Controls.Button> e)
        {
           base.OnElementChanged(e);
            // Set after the base call, which is what creates Control.
            Control.Focusable = false;

        }

    }
}
