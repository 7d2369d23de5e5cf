// Stands in for Firebase Cloud Messaging as the app calls it: FirebaseMessagingService (the
// device hands it new tokens and push messages), RemoteMessage (its data) and
// FirebaseMessaging.Instance.GetToken() (this install's registration token).
using Android.OS;

namespace Firebase.Messaging
{
    /// <summary>The service Firebase delivers tokens and messages to.</summary>
    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }

    /// <summary>A push message: its data payload as key-value pairs.</summary>
    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(Bundle bundle)
        {
            foreach (var key in bundle.KeySet())
            {
                string value = bundle.GetString(key);
                if (value != null)
                    Data[key] = value;
            }
        }

        public IDictionary<string, string> Data { get; } = new Dictionary<string, string>();
    }

    /// <summary>This install's messaging registration.</summary>
    public class FirebaseMessaging : Java.Lang.Object
    {
        private readonly string token = "fcm_" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        /// <summary>A task that gives this install's registration token.</summary>
        public Android.Gms.Tasks.Task GetToken()
        {
            var task = new Android.Gms.Tasks.Task();
            task.SetResult(new Java.Lang.String(token));
            return task;
        }
    }
}
