using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.Common.Enums
{
    /// <summary>
    /// Licence numbers of dataset features, the keys of a version 2 backup layout's features
    /// (<c>BackupLayoutDetail.HasFeature(int)</c>).
    /// </summary>
    public static class DatasetFeature
    {
        // No table of licence numbers ships with the code (the account server's Plugin table is
        // seeded empty), so this takes the one number the code gives the transfer-dedupe
        // feature: its client code 'T' in BackupTypeFeature.
        public const int TransferBackupDedupe = (int)BackupTypeFeature.TransferDedupe;
    }
}
