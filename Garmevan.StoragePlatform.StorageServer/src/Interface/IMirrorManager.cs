/*
 * Contract for mirror server work per account: listing the mirrored accounts for a caller,
 * reporting status, starting or receiving a catch-up copy, saving data indexes and hash maps from
 * streams, and tracking mirror tasks. QueueImportIndexFiles returns a task id. MirrorTaskStarted
 * and MirrorTaskCompleted each take an account guid and a task id.
 */
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer.Structs;
using System;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IMirrorManager
    {
        List<string> GetMirrorAccounts(CallContext callContext);

        MirrorAccountStatus GetMirrorAccountStatus(string accountGuid);

        void StartMirrorCatchup(string destPath, CallContext callContext);

        void ReceiveMirrorCatchup(string sourcePath);

        DataStorageStatus GetDataStorageStatus();

        void SaveDataIndex(string accountGuid, Stream stream);

        void SaveHashMap(string accountGuid, Stream stream);

        bool MirrorTaskBusy(string accountGuid);

        System.Guid QueueImportIndexFiles(string accountGuid);
        void MirrorTaskStarted(string accountGuid, Guid taskId);
        void MirrorTaskCompleted(string accountGuid, Guid taskId);
    }
}
