using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    /// <summary>
    /// The Generation 3 client API of a storage server (/api/client): sessions, the transport key,
    /// and a backup's layout, indexes and payload; served by SSClientApiService and called through
    /// SSClientApiServiceProxy (for example when a snapshot is sent to another server).
    /// </summary>
    public interface ISSClientApiService : ICommonClientApiService
    {
        bool CommsTestFlag { get; set; }

        string GetTransportKey(Guid accountGuid, DateTime backupDate, byte[] dataKey);

        void SaveBackupLayoutFile(Guid accountGuid, DateTime backupDate, byte[] dataKey, Dictionary<string, string> queryParams, Stream layoutStream);

        void SaveBackupIndexFile(Guid accountGuid, DateTime backupDate, string indexId, byte[] dataKey, Stream indexStream, Dictionary<string, string> queryParams);

        void ProcessPayload(Guid accountGuid, DateTime backupDate, string indexId, Dictionary<string, string> queryParams, Stream payloadStream);

        Stream GetFileByThumbprint(byte[] thumbprint, byte[] dataKey);
    }
}
