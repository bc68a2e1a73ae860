namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    /// <summary>
    /// The storage server's server-sync helper, registered in the services of the storage server
    /// (SSCommsManagerServicesExtensions). No code of the storage server calls a member of it, so
    /// it declares none.
    /// </summary>
    public interface ISSServerSyncHelper
    {
    }
}
