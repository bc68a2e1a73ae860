/*
 * Extends the shared telemetry helper contract with a call that returns the server's data storage
 * status.
 */
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;

namespace Garmevan.StoragePlatform.StorageServer
{
    public interface ISSTelemetryHelper : ISPTelemetryHelper
    {
        DataStorageStatus GetDataStorageStatus();
    }
}
