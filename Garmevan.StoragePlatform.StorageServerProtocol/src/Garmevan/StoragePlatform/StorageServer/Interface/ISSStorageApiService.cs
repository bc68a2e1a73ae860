using System.Collections.Generic;
using Garmevan.StoragePlatform.StorageServer.Structs;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    /// <summary>
    /// The storage API of a storage server (/api/storage): the storage of its accounts, served by
    /// SSStorageApiService through SSStorageApiServiceHandler.
    /// </summary>
    public interface ISSStorageApiService
    {
        IEnumerable<AccountStorage> GetAccountStorageInfo(Dictionary<string, string> filter);
    }
}
