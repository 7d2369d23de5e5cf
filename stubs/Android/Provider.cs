// Stands in for Android.Provider (Settings.Secure's device id, the ContactsContract names and uris)
// and Android.Database (ICursor, MatrixCursor) as the app calls them.
using System.Security.Cryptography;
using System.Text;
using Android.Content;

namespace Android.Provider
{
    /// <summary>The phone's settings.</summary>
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>
            /// A secure setting; android_id is this device's 64-bit id as 16 hex digits, the same
            /// every time for one machine and user home.
            /// </summary>
            public static string GetString(ContentResolver resolver, string name)
            {
                // Every setting other than android_id gives null in this stub, unlike Android,
                // which returns the stored value of any defined secure setting.
                if (name != AndroidId)
                    return null;
                string seed = System.Environment.MachineName + "|" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                // Android 8.0 and later give each app signing key and user its own random id; here
                // one id, the first 8 bytes of the seed's SHA-256 hash, serves every app.
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
        }
    }

    /// <summary>The contacts provider's tables and columns.</summary>
    public static class ContactsContract
    {
        private const string Authority = "content://com.android.contacts/";

        public static class Contacts
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse(Authority + "contacts");

            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string DisplayName = "display_name";
                public const string DisplayNameAlternative = "display_name_alt";
                public const string DisplayNameSource = "display_name_source";
                public const string HasPhoneNumber = "has_phone_number";
            }
        }

        public static class RawContacts
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse(Authority + "raw_contacts");

            public static class InterfaceConsts
            {
                public const string Id = "_id";
            }
        }

        public static class RawContactsColumns
        {
            public const string ContactId = "contact_id";
        }

        public static class Data
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse(Authority + "data");

            public static class InterfaceConsts
            {
                public const string RawContactId = "raw_contact_id";
                public const string Mimetype = "mimetype";
                public const string Data1 = "data1";
            }
        }

        public static class CommonDataKinds
        {
            public static class Organization
            {
                public const string ContentItemType = "vnd.android.cursor.item/organization";
            }
        }
    }
}

namespace Android.Database
{
    /// <summary>Rows of a query result, read one at a time.</summary>
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        void Close();
    }

    /// <summary>A cursor over rows held in memory.</summary>
    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        private readonly string[] columns;
        private readonly List<object[]> rows = new();
        private int position = -1;

        public MatrixCursor(string[] columnNames)
        {
            columns = columnNames;
        }

        public void AddRow(object[] columnValues) => rows.Add(columnValues);

        public bool MoveToFirst()
        {
            position = 0;
            return rows.Count > 0;
        }

        public bool MoveToNext()
        {
            if (position < rows.Count)
                position++;
            return position < rows.Count;
        }

        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);

        /// <summary>
        /// A null cell gives an empty string here, since Convert.ToString turns null into "",
        /// unlike Android's MatrixCursor, which returns null.
        /// </summary>
        public string GetString(int columnIndex) => Convert.ToString(rows[position][columnIndex]);

        public int GetInt(int columnIndex) => Convert.ToInt32(rows[position][columnIndex]);

        public void Close()
        {
        }
    }
}
