/*
 * Tags each single-letter feature code with the BackupType it belongs to; each value is its
 * letter's char code, so 'T' is 84.
 */
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public enum BackupTypeFeature
    {
        [BackupType(BackupType.StagedBackup)]
        TransferDedupe = 'T',
        [BackupType(BackupType.StreamingBackup)]
        Streaming = 'U',
        [BackupType(BackupType.SnapshotBackup)]
        Snapshot = 'V'
    }
}
