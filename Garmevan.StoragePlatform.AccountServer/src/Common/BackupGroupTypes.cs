namespace Garmevan.StoragePlatform.AccountServer.Common
{
    /// <summary>
    /// The kinds of backup group by their BackupGroup.GroupType value (as <see cref="DataAccess.Enums.GroupType"/>):
    /// the online backup root and the application groups that hold the accounts.
    /// </summary>
    public enum BackupGroupTypes
    {
        /// <summary>The online backup root of the group tree (GroupType.Root).</summary>
        OnlineBackup = 0,

        /// <summary>A group that holds backup accounts (GroupType.Group).</summary>
        Application = 2
    }
}
