using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// The storage server's performance helper: queues the memory values and the free space of the
    /// settings volume (as <see cref="ISSTelemetryHelper.GetDiskSpace"/> reads it) as an event.
    /// </summary>
    public class SSPerformanceHelper : SPPerformanceHelper, ISSPerformanceHelper
    {
        private readonly ISSEventManager eventManager;
        private readonly ISSTelemetryHelper telemetryHelper;

        public SSPerformanceHelper(ISSEventManager eventManager, ISSTelemetryHelper telemetryHelper)
        {
            this.eventManager = eventManager;
            this.telemetryHelper = telemetryHelper;
        }

        public void LogPerformanceCounters()
        {
            telemetryHelper.GetDiskSpace(out _, out long free);
            eventManager.QueueEvent(GetPerfEvent(free));
        }
    }
}
