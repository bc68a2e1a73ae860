/*
 * Numbers restore commands upward from 1, so MailFiles is 7; SendDateListForBackupset jumps to 9,
 * and no member has 8.
 */
namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public enum ClientRestoreCommand
    {
        SendLatestFiles = 1,
        SendDateList,
        SendIndex,
        SendFiles,
        SendLatestDir,
        SendSingleFile,
        MailFiles,
        SendDateListForBackupset = 9
    }
}
