// Stands in for Android.Views and Android.Widget as the app calls them (View and its click events,
// TextView, EditText, ImageView, SeekBar, Toast), Android.Text.Method.DigitsKeyListener and
// Android.Text.Format.DateFormat. A toast shown is kept in Toast.Shown for the device's screen.
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;

namespace Android.Views
{
    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 0x1,
        CenterVertical = 0x10,
        Center = 0x11,
    }

    /// <summary>A native view, with its click and long-click events.</summary>
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public bool Focusable { get; set; } = true;

        public Drawable Background { get; set; }

        public ColorStateList BackgroundTintList { get; set; }

        public event EventHandler Click;

        public event EventHandler<LongClickEventArgs> LongClick;

        public void SetBackgroundColor(Android.Graphics.Color color) => Background = new ColorDrawable(color);

        /// <summary>Calls the click listener; true when there was one.</summary>
        public bool PerformClick()
        {
            var click = Click;
            click?.Invoke(this, EventArgs.Empty);
            return click != null;
        }

        /// <summary>Calls the long-click listener; true when it handled the press.</summary>
        public bool PerformLongClick()
        {
            var args = new LongClickEventArgs(true);
            LongClick?.Invoke(this, args);
            return LongClick != null && args.Handled;
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>A drawable filled with one colour.</summary>
    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Android.Graphics.Color color)
        {
            Color = color;
        }

        public Android.Graphics.Color Color { get; }
    }
}

namespace Android.Widget
{
    /// <summary>A view showing text; its paint has the default 14sp text size.</summary>
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context)
        {
            Paint = new Android.Text.TextPaint { TextSize = 14f * context.Resources.DisplayMetrics.ScaledDensity };
        }

        public Android.Text.TextPaint Paint { get; }

        public Android.Views.GravityFlags Gravity { get; set; }
    }

    /// <summary>An editable text view.</summary>
    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public Android.Text.Method.IKeyListener KeyListener { get; set; }
    }

    /// <summary>A view showing an image.</summary>
    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public Drawable Drawable { get; private set; }

        public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
    }

    /// <summary>A slider.</summary>
    public class SeekBar : Android.Views.View
    {
        public SeekBar(Context context) : base(context)
        {
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    /// <summary>A short message shown over the app; every shown text is kept in Shown, in order.</summary>
    public class Toast : Java.Lang.Object
    {
        /// <summary>The texts of the toasts shown so far, for the device's screen (lock it to read).</summary>
        public static List<string> Shown { get; } = new List<string>();

        private readonly string text;

        private Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void SetGravity(Android.Views.GravityFlags gravity, int xOffset, int yOffset)
        {
        }

        public void Show()
        {
            lock (Shown)
                Shown.Add(text);
        }
    }
}

namespace Android.Text.Method
{
    /// <summary>Filters the keys a text field takes.</summary>
    public interface IKeyListener
    {
    }

    /// <summary>Takes only the given characters.</summary>
    public class DigitsKeyListener : Java.Lang.Object, IKeyListener
    {
        private DigitsKeyListener(string accepted)
        {
            Accepted = accepted;
        }

        public string Accepted { get; }

        public static DigitsKeyListener GetInstance(string accepted) => new DigitsKeyListener(accepted);
    }
}

namespace Android.Text.Format
{
    /// <summary>The phone's date and time format settings.</summary>
    public static class DateFormat
    {
        /// <summary>The phone's time format: 24-hour when its locale writes hours so.</summary>
        public static Java.Text.DateFormat GetTimeFormat(Context context)
        {
            bool is24 = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H');
            return new Java.Text.DateFormat(is24 ? "HH:mm" : "h:mm tt");
        }
    }
}
