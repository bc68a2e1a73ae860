namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// The values are protocol codes and are not in declaration order; keep the numbers fixed.
    /// </summary>
    public enum ClientBriefCaseCommand
    {
        SaveFiles = 7,
        GetFileList = 5,
        GetFiles = 6,
        DeleteFiles = 8,
        // Names the servers' code gives the protocol codes above.
        Delete = DeleteFiles,
        DownloadFiles = GetFiles,
        DownloadIndex = GetFileList,
        Upload = SaveFiles
    }
}
