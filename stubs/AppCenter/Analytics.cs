// Stands in for Microsoft.AppCenter.Analytics (App Center analytics): TrackEvent only. Events are
// kept in the local event log (LocalEventLog) instead of being sent to App Center.
namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        /// <summary>Records a named event with its optional properties in the local log.</summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            LocalEventLog.Add("Event", name, properties);
        }
    }
}
