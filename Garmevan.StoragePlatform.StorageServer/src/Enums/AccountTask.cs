/*
 * Lists kinds of per-account task, with Unknown as the last value.
 */
namespace Garmevan.StoragePlatform.StorageServer.Enums
{
    public enum AccountTask
    {
        LinkToSis,
        LinkDataFilesToGlobal,
        CalcOnDiskFootprint,
        DeleteFiles,
        DeleteEmptyDirectories,
        DeleteDirectory,
        BackupAnalysisEventArgs,
        CleanupBackupSessions,
        Unknown
    }
}
