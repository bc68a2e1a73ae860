using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// The registered <see cref="ISSServerSyncHelper"/>; no code of the storage server calls a
    /// member of it.
    /// </summary>
    public class SSServerSyncHelper : ISSServerSyncHelper
    {
    }
}
