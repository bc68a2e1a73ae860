/*
 * Says whether a client request is supported and gets that request's client updates as an
 * UpdateResult.
 */
using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.Common
{
    public interface IEseUpdateService
    {
        bool SupportsUpdateRequest(IClientRequest clientRequest);
        UpdateResult GetClientUpdates(IClientRequest clientRequest);
    }
}
