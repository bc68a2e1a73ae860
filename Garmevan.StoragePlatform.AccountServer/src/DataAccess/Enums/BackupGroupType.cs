namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Enums
{
    /// <summary>Kind of a backup group (BackupGroups.GroupType of the groups that hold accounts).</summary>
    public enum BackupGroupType
    {
        /// <summary>A standard backup group (GroupType.Group).</summary>
        Standard = 2
    }
}
