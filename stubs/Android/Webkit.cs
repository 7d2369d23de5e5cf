// Stands in for Android.Webkit, which MainActivity imports without using a member of it.
namespace Android.Webkit
{
    /// <summary>Maps file extensions to MIME types (the app calls none of its members).</summary>
    public class MimeTypeMap : Java.Lang.Object
    {
    }
}
