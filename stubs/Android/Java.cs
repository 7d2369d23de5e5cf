// Stands in for the Java side of .NET for Android as the app calls it: Java.Lang.Object (the base
// of every bound Java type), Java.Lang.String, Java.Interop, Java.IO.File, Java.Util.Locale (taken
// from .NET's current culture) and Java.Text.DateFormat (Android's time format).
using System.Globalization;
using Android.Runtime;

namespace Java.Interop
{
    /// <summary>A .NET object that stands for a Java object.</summary>
    public interface IJavaPeerable : IDisposable
    {
    }
}

namespace Java.Lang
{
    /// <summary>The base of every Java-bound type.</summary>
    public class Object : Java.Interop.IJavaPeerable
    {
        public Object()
        {
        }

        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>A java.lang.String, as a listener receives a string result.</summary>
    public sealed class String : Object
    {
        private readonly string value;

        public String(string value)
        {
            this.value = value;
        }

        public override string ToString() => value;
    }
}

namespace Java.IO
{
    /// <summary>A path on the device's file system.</summary>
    public class File : Java.Lang.Object
    {
        public File(string pathname)
        {
            Path = pathname;
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
    }
}

namespace Java.Util
{
    /// <summary>A Java locale; the default one follows .NET's current culture.</summary>
    public sealed class Locale : Java.Lang.Object
    {
        public Locale(string language, string country = "")
        {
            Language = language ?? string.Empty;
            Country = country ?? string.Empty;
        }

        public string Language { get; }

        public string Country { get; }

        /// <summary>The phone's language and region: .NET's current culture ("en-US" gives en_US).</summary>
        public static Locale Default
        {
            get
            {
                var culture = CultureInfo.CurrentCulture;
                if (string.IsNullOrEmpty(culture.Name))
                    return new Locale("en", "US");
                var parts = culture.Name.Split('-');
                string country = parts.Length > 1 && parts[^1].Length == 2 ? parts[^1].ToUpperInvariant() : string.Empty;
                return new Locale(parts[0], country);
            }
        }

        public static Locale English => new Locale("en");

        /// <summary>Java's form: language, then "_" and the country when there is one.</summary>
        public override string ToString() => Country.Length > 0 ? Language + "_" + Country : Language;
    }
}

namespace Java.Text
{
    /// <summary>A Java date format; here only the time format that Android hands out.</summary>
    public class DateFormat : Java.Lang.Object
    {
        private readonly string pattern;

        internal DateFormat(string pattern)
        {
            this.pattern = pattern;
        }

        /// <summary>Formats milliseconds since the epoch in the device's local time.</summary>
        public string Format(long milliseconds)
        {
            var local = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToLocalTime();
            return local.ToString(pattern, CultureInfo.CurrentCulture);
        }
    }
}
