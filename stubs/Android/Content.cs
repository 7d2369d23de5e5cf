// Stands in for Android.Content (Context, Intent, ActivityFlags, ContentResolver, ClipData),
// Android.Net.Uri and Android.OS (Bundle, ParcelFileDescriptor, Build, Environment) as the app
// calls them. Intents and bundles hold their extras; the content resolver opens file and
// file-provider uris, and answers the contacts queries from the device's contacts.
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;

namespace Android.Content
{
    /// <summary>Flags an intent carries when it starts an activity.</summary>
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        GrantWriteUriPermission = 0x2,
        GrantPrefixUriPermission = 0x80,
        NewTask = 0x10000000,
        NoHistory = 0x40000000,
    }

    /// <summary>The app's access to the phone: resources, packages, content, services.</summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string KeyguardService = "keyguard";

        private static readonly ContentResolver contentResolver = new ContentResolver();
        private PackageManager packageManager;

        /// <summary>Raised when the app starts another app's activity; with no taker there is no such app.</summary>
        public static event Action<Intent> ActivityStarted;

        public virtual ContentResolver ContentResolver => contentResolver;

        public virtual Resources Resources => Resources.System;

        public virtual string PackageName => Android.App.Application.AppPackageName;

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public virtual PackageManager PackageManager => packageManager ??= new PackageManager(this);

        public virtual Java.Lang.Object GetSystemService(string name) =>
            name == KeyguardService ? new Android.App.KeyguardManager() : null;

        /// <summary>Hands the intent to the app that takes it; throws as Android does when none does.</summary>
        public virtual void StartActivity(Intent intent)
        {
            var started = ActivityStarted;
            if (started == null)
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            started(intent);
        }

        public virtual void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
        {
        }
    }

    public class ContextWrapper : Context
    {
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>An intent with its action, data, type, flags and extras.</summary>
    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ExtraStream = "android.intent.extra.STREAM";

        private Bundle extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; set; }

        public string Type { get; set; }

        public Android.Net.Uri Data { get; set; }

        public ActivityFlags Flags { get; set; }

        /// <summary>The extras, or null when the intent has none (as on Android).</summary>
        public Bundle Extras => extras == null || extras.IsEmpty ? null : extras;

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            (extras ??= new Bundle()).PutString(name, value);
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            (extras ??= new Bundle()).PutParcelable(name, value);
            return this;
        }

        public string GetStringExtra(string name) => extras?.GetString(name);

        public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetParcelable(name) as Java.Lang.Object;

        public override string ToString() => $"Intent {{ act={Action} typ={Type} dat={Data} }}";
    }

    /// <summary>Clipboard data (the app only imports its members).</summary>
    public class ClipData : Java.Lang.Object
    {
    }

    /// <summary>
    /// Opens content by uri: file uris and this app's file-provider uris are files on the device;
    /// the contacts uris are answered from the device's contacts (MAUI's Contacts), numbered from
    /// 1 in their order, one raw contact per contact.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(FilePath(uri));

        public ParcelFileDescriptor OpenFileDescriptor(Android.Net.Uri uri, string mode) => new ParcelFileDescriptor(FilePath(uri));

        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            string[] columns;
            List<object[]> rows = new();
            var contacts = Microsoft.Maui.ApplicationModel.Communication.Contacts.GetAllAsync(CancellationToken.None).GetAwaiter().GetResult().ToList();
            if (uri.Equals(Android.Provider.ContactsContract.Contacts.ContentUri) || uri.Equals(Android.Provider.ContactsContract.RawContacts.ContentUri))
            {
                columns = new[] { "_id", "contact_id", "display_name", "display_name_alt", "display_name_source", "has_phone_number" };
                for (int id = 1; id <= contacts.Count; id++)
                {
                    var c = contacts[id - 1];
                    string alternative = string.IsNullOrEmpty(c.FamilyName) ? c.DisplayName : c.FamilyName + ", " + c.GivenName;
                    rows.Add(new object[] { id, id, c.DisplayName, alternative, 40, c.Phones.Count > 0 ? 1 : 0 });
                }
            }
            else if (uri.Equals(Android.Provider.ContactsContract.Data.ContentUri))
            {
                // The device's contacts carry no organisation rows, so company queries find none.
                columns = new[] { "_id", "raw_contact_id", "mimetype", "data1" };
                for (int id = 1; id <= contacts.Count; id++)
                {
                    foreach (var p in contacts[id - 1].Phones)
                        rows.Add(new object[] { rows.Count + 1, id, "vnd.android.cursor.item/phone_v2", p.PhoneNumber });
                    foreach (var e in contacts[id - 1].Emails)
                        rows.Add(new object[] { rows.Count + 1, id, "vnd.android.cursor.item/email_v2", e.EmailAddress });
                }
            }
            else
            {
                return null;
            }

            // Selections are "column = ?" terms joined by AND, as the app writes them.
            if (!string.IsNullOrEmpty(selection))
            {
                var terms = selection.Split(" AND ");
                for (int i = 0; i < terms.Length; i++)
                {
                    int column = Array.IndexOf(columns, terms[i].Split('=')[0].Trim());
                    string value = selectionArgs[i];
                    rows = rows.Where(r => Convert.ToString(r[column]) == value).ToList();
                }
            }

            var shown = projection ?? columns;
            var cursor = new MatrixCursor(shown);
            foreach (var row in rows)
                cursor.AddRow(shown.Select(name => row[Array.IndexOf(columns, name)]).ToArray());
            return cursor;
        }

        private static string FilePath(Android.Net.Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            if (uri.Scheme == "file")
                return uri.Path;
            if (uri.Scheme == "content" && uri.Path.StartsWith("/root/"))
                return uri.Path.Substring("/root".Length);
            throw new Java.IO.FileNotFoundException("No content provider: " + uri);
        }
    }
}

namespace Java.IO
{
    public class FileNotFoundException : System.IO.FileNotFoundException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Android.Net
{
    /// <summary>An Android uri (file://, content://, ...).</summary>
    public class Uri : Java.Lang.Object, IParcelable
    {
        private readonly System.Uri uri;

        private Uri(System.Uri uri)
        {
            this.uri = uri;
        }

        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString));

        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath));

        public string Scheme => uri.Scheme;

        public string Authority => uri.Authority;

        public string Path => System.Uri.UnescapeDataString(uri.AbsolutePath);

        public override bool Equals(object obj) => obj is Uri other && other.uri.Equals(uri);

        public override int GetHashCode() => uri.GetHashCode();

        public override string ToString() => uri.AbsoluteUri;
    }
}

namespace Android.OS
{
    /// <summary>An object that can travel in an intent or bundle.</summary>
    public interface IParcelable
    {
    }

    /// <summary>A key-value store of extras.</summary>
    public class Bundle : Java.Lang.Object, IParcelable
    {
        private readonly Dictionary<string, object> values = new();

        public bool IsEmpty => values.Count == 0;

        public int Size() => values.Count;

        public bool ContainsKey(string key) => values.ContainsKey(key);

        public ICollection<string> KeySet() => values.Keys;

        public bool HasFileDescriptors => values.Values.Any(v => v is ParcelFileDescriptor);

        public void PutString(string key, string value) => values[key] = value;

        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;

        public void PutParcelable(string key, IParcelable value) => values[key] = value;

        public IParcelable GetParcelable(string key) => values.TryGetValue(key, out var v) ? v as IParcelable : null;
    }

    /// <summary>An open file handed between apps.</summary>
    public class ParcelFileDescriptor : Java.Lang.Object, IParcelable
    {
        internal ParcelFileDescriptor(string path)
        {
            if (!System.IO.File.Exists(path))
                throw new Java.IO.FileNotFoundException(path);
            Path = path;
        }

        internal string Path { get; }
    }

    public enum BuildVersionCodes
    {
        O = 26,
        UpsideDownCake = 34,
    }

    /// <summary>The phone's build: a Google Pixel on Android 14.</summary>
    public static class Build
    {
        public static string Manufacturer => "Google";

        public static string Model => "Pixel 7";

        public static string Product => "panther";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    /// <summary>The phone's storage state: external storage is mounted.</summary>
    public static class Environment
    {
        public const string MediaMounted = "mounted";

        public static string ExternalStorageState => MediaMounted;
    }
}
