namespace Garmevan.StoragePlatform.StorageServer.Enums
{
    public enum SkipHardlinkBehavior
    {
        None,   // Backup all backup sets, preserving hardlinks on the backup client across backup sets
        Global, // Skip all duplicate files as per IV4
        Range   // Skip duplicate files only within the range of the same roll-up
    }
}
