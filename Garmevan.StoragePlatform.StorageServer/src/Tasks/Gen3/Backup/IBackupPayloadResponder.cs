using System;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
    /// <summary>
    /// Answers a backup client while it streams its payload: imported, progress, positions, stops,
    /// limits and errors, in the old or the new wire form (OldBackupPayloadResponder, NewBackupPayloadResponder).
    /// </summary>
    internal interface IBackupPayloadResponder
    {
        void SendImported();

        void SendError(Exception exception);

        void SendLimitExceeded(long size, long limit);

        void SendStop(int itemId);

        void SendPosition(long position);

        void SendProgress(long position, int fileCount);

        void SendCancel();
    }
}
