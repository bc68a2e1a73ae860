namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    /// <summary>
    /// Logs the storage server's performance values (memory and free disk space) as a
    /// PerformanceEventArgs event.
    /// </summary>
    public interface ISSPerformanceHelper
    {
        void LogPerformanceCounters();
    }
}
