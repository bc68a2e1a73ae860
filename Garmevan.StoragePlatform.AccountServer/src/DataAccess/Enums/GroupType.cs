namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Enums
{
    /// <summary>
    /// Type of a backup group (BackupGroups.GroupType), as the callers compare it: 0 the root collection, 1 a
    /// collection, 2 a group of backup accounts.
    /// </summary>
    public enum GroupType
    {
        /// <summary>No valid group type.</summary>
        Invalid = -1,

        /// <summary>The root of the group tree.</summary>
        Root = 0,

        /// <summary>The root collection: the root of the group tree.</summary>
        RootCollection = Root,

        /// <summary>A collection of groups.</summary>
        Collection = 1,

        /// <summary>A group of backup accounts.</summary>
        Group = 2,

        /// <summary>A group of backup accounts.</summary>
        BackupGroup = Group
    }
}
