// Stands in for the App Center back-end that Microsoft.AppCenter Analytics/Crashes report to: the
// events are kept in memory and each is appended as one line to appcenter.log in the user's
// documents folder.
namespace Microsoft.AppCenter
{
    /// <summary>The local log that Analytics.TrackEvent and Crashes.TrackError write to.</summary>
    public static class LocalEventLog
    {
        private static readonly object gate = new object();
        private static readonly List<string> entries = new List<string>();

        /// <summary>The logged lines, oldest first.</summary>
        public static IReadOnlyList<string> Entries
        {
            get { lock (gate) { return entries.ToList(); } }
        }

        /// <summary>The file each line is appended to.</summary>
        public static string LogFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "appcenter.log");

        internal static void Add(string kind, string name, IDictionary<string, string> properties)
        {
            string props = properties == null ? string.Empty
                : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
            string line = DateTime.UtcNow.ToString("o") + " " + kind + " " + name + props;
            lock (gate)
            {
                entries.Add(line);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line.Replace('\n', ' ').Replace('\r', ' ') + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
