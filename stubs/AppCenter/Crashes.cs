// Stands in for Microsoft.AppCenter.Crashes (App Center crash reporting): TrackError only. Handled
// errors are kept in the local event log (LocalEventLog) instead of being sent to App Center.
namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        /// <summary>Records a handled exception with its optional properties in the local log.</summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            LocalEventLog.Add("Error", exception?.GetType().Name + ": " + exception?.Message, properties);
        }
    }
}
