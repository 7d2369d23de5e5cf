// Stands in for Android.Graphics as the app calls it. Bitmaps decode, scale, rotate and compress
// as JPEG through SkiaSharp; Paint measures text with SkiaSharp's default typeface.
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>An ARGB colour.</summary>
    public readonly struct Color
    {
        private readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public Color(int r, int g, int b, int a)
        {
            argb = (a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);
        }

        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;

        public static Color Transparent => new Color(0);
        public static Color DarkGray => new Color(unchecked((int)0xFF444444));

        /// <summary>Parses "#RRGGBB" or "#AARRGGBB".</summary>
        public static Color ParseColor(string colorString)
        {
            if (string.IsNullOrEmpty(colorString) || colorString[0] != '#' || (colorString.Length != 7 && colorString.Length != 9))
                throw new ArgumentException("Unknown color");
            uint value = Convert.ToUInt32(colorString.Substring(1), 16);
            if (colorString.Length == 7)
                value |= 0xFF000000;
            return new Color(unchecked((int)value));
        }

        public int ToArgb() => argb;

        public static implicit operator int(Color color) => color.argb;
    }

    /// <summary>An integer rectangle.</summary>
    public class Rect : Java.Lang.Object
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width() => Right - Left;

        public int Height() => Bottom - Top;
    }

    /// <summary>How text and shapes are drawn: here the text size and the measuring of text.</summary>
    public class Paint : Java.Lang.Object
    {
        public float TextSize { get; set; } = 12f;

        /// <summary>The bounds of the text's glyphs, relative to its origin on the baseline.</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            using var font = new SKFont(SKTypeface.Default, TextSize);
            font.MeasureText(text.AsSpan(start, end - start), out SKRect r);
            if (r.IsEmpty && end > start)
            {
                // No glyphs in the default typeface here: an average glyph is 0.55 em wide.
                r = new SKRect(0, -TextSize * 0.75f, TextSize * 0.55f * (end - start), TextSize * 0.25f);
            }
            bounds.Left = (int)Math.Floor(r.Left);
            bounds.Top = (int)Math.Floor(r.Top);
            bounds.Right = (int)Math.Ceiling(r.Right);
            bounds.Bottom = (int)Math.Ceiling(r.Bottom);
        }
    }

    /// <summary>A 3x3 transform.</summary>
    public class Matrix : Java.Lang.Object
    {
        internal SKMatrix Value = SKMatrix.Identity;

        public bool PreRotate(float degrees)
        {
            Value = SKMatrix.Concat(Value, SKMatrix.CreateRotationDegrees(degrees));
            return true;
        }

        public bool PostRotate(float degrees)
        {
            Value = SKMatrix.Concat(SKMatrix.CreateRotationDegrees(degrees), Value);
            return true;
        }

        public bool PreScale(float sx, float sy)
        {
            Value = SKMatrix.Concat(Value, SKMatrix.CreateScale(sx, sy));
            return true;
        }
    }

    /// <summary>A decoded image in memory.</summary>
    public class Bitmap : Java.Lang.Object
    {
        internal readonly SKBitmap Pixels;

        internal Bitmap(SKBitmap pixels)
        {
            Pixels = pixels;
        }

        public int Width => Pixels.Width;

        public int Height => Pixels.Height;

        /// <summary>The encodings a bitmap compresses to.</summary>
        public sealed class CompressFormat : Java.Lang.Object
        {
            internal readonly SKEncodedImageFormat Format;

            private CompressFormat(SKEncodedImageFormat format)
            {
                Format = format;
            }

            public static CompressFormat Jpeg { get; } = new CompressFormat(SKEncodedImageFormat.Jpeg);
            public static CompressFormat Png { get; } = new CompressFormat(SKEncodedImageFormat.Png);
            public static CompressFormat Webp { get; } = new CompressFormat(SKEncodedImageFormat.Webp);
        }

        /// <summary>
        /// The part (x, y, width, height) of the source drawn through the matrix into a new bitmap
        /// the size of the transformed part, as Android does (a 90 degree turn swaps width and height).
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > source.Width || y + height > source.Height)
                throw new ArgumentException("x + width and y + height must be within the bitmap");
            var matrix = m?.Value ?? SKMatrix.Identity;
            var dest = matrix.MapRect(new SKRect(0, 0, width, height));
            var result = new SKBitmap((int)Math.Round(dest.Width), (int)Math.Round(dest.Height), source.Pixels.ColorType, source.Pixels.AlphaType);
            using (var canvas = new SKCanvas(result))
            using (var image = SKImage.FromBitmap(source.Pixels))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.Translate(-dest.Left, -dest.Top);
                canvas.Concat(in matrix);
                var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest);
                canvas.DrawImage(image, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height), sampling, null);
            }
            return new Bitmap(result);
        }

        /// <summary>The source scaled to the given size.</summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (dstWidth <= 0 || dstHeight <= 0)
                throw new ArgumentException("width and height must be > 0");
            var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest);
            return new Bitmap(src.Pixels.Resize(new SKImageInfo(dstWidth, dstHeight, src.Pixels.ColorType, src.Pixels.AlphaType), sampling));
        }

        /// <summary>Writes the bitmap to the stream in the given format and quality (0-100).</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (quality < 0 || quality > 100)
                throw new ArgumentException("quality must be 0..100");
            var pixels = Pixels;
            if (format.Format == SKEncodedImageFormat.Jpeg && pixels.AlphaType != SKAlphaType.Opaque)
            {
                // JPEG has no alpha: the image is flattened onto black, as Android's encoder does.
                pixels = new SKBitmap(new SKImageInfo(Pixels.Width, Pixels.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
                using var canvas = new SKCanvas(pixels);
                canvas.Clear(SKColors.Black);
                canvas.DrawBitmap(Pixels, 0, 0);
            }
            return pixels.Encode(stream, format.Format, quality);
        }

        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) =>
            Task.Run(() => Compress(format, quality, stream));
    }

    /// <summary>Decodes images.</summary>
    public static class BitmapFactory
    {
        /// <summary>The decoded image, or null when the bytes are no image.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            using var encoded = SKData.CreateCopy(new ReadOnlySpan<byte>(data, offset, length));
            using var codec = SKCodec.Create(encoded);
            var pixels = codec == null ? null : SKBitmap.Decode(codec);
            return pixels == null ? null : new Bitmap(pixels);
        }

        public static Task<Bitmap> DecodeByteArrayAsync(byte[] data, int offset, int length) =>
            Task.Run(() => DecodeByteArray(data, offset, length));
    }

    /// <summary>A filter that changes the colours a drawable is drawn with.</summary>
    public class ColorFilter : Java.Lang.Object
    {
    }

    /// <summary>Multiplies colours by one colour and adds another.</summary>
    public class LightingColorFilter : ColorFilter
    {
        public LightingColorFilter(int mul, int add)
        {
            Mul = mul;
            Add = add;
        }

        public int Mul { get; }

        public int Add { get; }
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>Something that can be drawn.</summary>
    public class Drawable : Java.Lang.Object
    {
        public int Alpha { get; set; } = 255;

        public ColorFilter ColorFilter { get; private set; }

        public Drawable Mutate() => this;

        public void SetColorFilter(ColorFilter colorFilter) => ColorFilter = colorFilter;
    }

    /// <summary>A drawable showing a bitmap.</summary>
    public class BitmapDrawable : Drawable
    {
    }
}

namespace Android.Text
{
    /// <summary>The paint a text view draws its text with.</summary>
    public class TextPaint : Android.Graphics.Paint
    {
    }
}
