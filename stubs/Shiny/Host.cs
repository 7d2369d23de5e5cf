// Stands in for Shiny.Hosting.Host / IHost: Host.Current.Services, the service provider that hands
// out the push manager (Shiny.Push.PushManager, which answers as the device is set).
using Shiny.Push;

namespace Shiny.Hosting
{
    public interface IHost
    {
        IServiceProvider Services { get; }
    }

    public class Host : IHost
    {
        /// <summary>The running host; by default one whose services hold the device's push manager.</summary>
        public static IHost Current { get; set; } = new Host();

        public IServiceProvider Services { get; } = new HostServices();

        private class HostServices : IServiceProvider
        {
            private readonly IPushManager pushManager = new PushManager();

            public object GetService(Type serviceType) =>
                serviceType == typeof(IPushManager) ? pushManager : null;
        }
    }
}
