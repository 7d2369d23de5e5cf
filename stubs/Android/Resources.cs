// Stands in for Android's resources as the app reads them: Android.Content.Res.Resources (the
// display metrics of one phone-sized screen, 1080x2340 at density 2.75, and the few framework
// resources the app looks up by name), ColorStateList, Android.Util.DisplayMetrics,
// Android.Resource and the resource designer base class of src/Resource.Designer.cs.
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Util
{
    /// <summary>Size and density of the screen.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
        public float ScaledDensity { get; set; }
        public int DensityDpi { get; set; }
    }
}

namespace Android.Content.Res
{
    /// <summary>The resources of the phone and the app.</summary>
    public class Resources : Java.Lang.Object
    {
        // Framework resources that the app looks up by name: (type, name) -> id, and their values.
        private static readonly Dictionary<(string type, string name), int> ids = new()
        {
            [("dimen", "status_bar_height")] = 0x01050000,
            [("id", "search_mag_icon")] = 0x01020000,
        };

        private static readonly Dictionary<int, float> dimensionsDp = new()
        {
            [0x01050000] = 24f,
        };

        /// <summary>The system's resources.</summary>
        public static Resources System { get; } = new Resources();

        /// <summary>A phone-sized screen: 1080 x 2340 pixels at density 2.75 (440 dpi).</summary>
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics
        {
            WidthPixels = 1080,
            HeightPixels = 2340,
            Density = 2.75f,
            ScaledDensity = 2.75f,
            DensityDpi = 440,
        };

        /// <summary>The id of a resource, or 0 when there is none (as on Android).</summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            // "package:type/name" names carry their own type.
            int colon = name.IndexOf(':');
            int slash = name.IndexOf('/');
            if (colon >= 0 && slash > colon)
            {
                defType = name.Substring(colon + 1, slash - colon - 1);
                name = name.Substring(slash + 1);
            }
            return ids.TryGetValue((defType, name), out int id) ? id : 0;
        }

        public int GetDimensionPixelSize(int id)
        {
            if (!dimensionsDp.TryGetValue(id, out float dp))
                throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            return (int)(dp * DisplayMetrics.Density + 0.5f);
        }

        public Drawable GetDrawable(int id) => throw new NotFoundException("Resource ID #0x" + id.ToString("x"));

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>Colours that depend on a view's state.</summary>
    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(int[][] states, int[] colors)
        {
            States = states;
            Colors = colors;
        }

        public int[][] States { get; }

        public int[] Colors { get; }

        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(new[] { Array.Empty<int>() }, new int[] { color });
    }
}

namespace Android
{
    /// <summary>The framework's resource ids.</summary>
    public static class Resource
    {
        public static class Attribute
        {
            public const int StateChecked = 16842912;
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The base of the app's generated Resource class.</summary>
    public class ResourceConstant
    {
    }
}
