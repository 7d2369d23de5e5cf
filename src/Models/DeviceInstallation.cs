/*
 * Holds one device's installation id, platform, push channel and a tag list that starts out empty.
 */
namespace ZennoRa.Models
{
    public class DeviceInstallation
    {
        public string InstallationId { get; set; }

        public string Platform { get; set; }

        public string PushChannel { get; set; }

        public List<string> Tags { get; set; } = new List<string>();
    }
}
