using System.Security.Cryptography.X509Certificates;

using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Backup groups and collections: their names, space, licences, certificates and the groups a user sees.</summary>
    public interface IGroupManager
    {
        /// <summary>Whether the name may name a group (nameType names the kind in the message: "group", "tenant").</summary>
        bool IsGroupNameValid(string name, out string message, string nameType);

        /// <summary>Space in GB the group takes: its limited children at their limit, the others at their use, and its accounts' data.</summary>
        double GetUsedSpaceGB(int groupId);

        /// <summary>Space in GB the group takes (see <see cref="GetUsedSpaceGB"/>).</summary>
        double GetUsedSpaceInGroupGB(int groupId);

        /// <summary>Space in GB still free in the group (int.MaxValue: no limit).</summary>
        double GetFreeSpaceGB(int groupId);

        /// <summary>Space in GB still free in the group (see <see cref="GetFreeSpaceGB"/>).</summary>
        double GetFreeSpaceInGroupGB(int groupId);

        /// <summary>Space in GB the group may take in all: its limit, or when it has none, its use and the free space above it.</summary>
        int GetTotalGroupAllocGB(int groupId);

        /// <summary>Whether the group, or a collection above it, holds licences of the plugin.</summary>
        bool HasLicenceForPluginNr(int groupId, int pluginNr);

        /// <summary>Allocates licences of the plugin to the group.</summary>
        void AddPlugins(int groupId, int pluginId, int quantity);

        /// <summary>Takes licences of the plugin from the group.</summary>
        void RemovePlugins(int groupId, int pluginId, int quantity);

        /// <summary>Whether the group is a collection (a group of groups, administered by group administrators).</summary>
        bool IsAdminGroup(int groupId);

        /// <summary>The names of the accounts of the group.</summary>
        string[] GetAccountNames(int groupId);

        /// <summary>Sets the storage limit of the group in GB (0: none).</summary>
        void SetMaximumSpace(int groupId, int sizeGB);

        /// <summary>Sets the limit in MB of new accounts of the group.</summary>
        void SetDefaultAccountSize(int groupId, int sizeMB);

        /// <summary>Sets the number of accounts the group may hold.</summary>
        void SetMaximumAccounts(int groupId, int maxAccounts);

        /// <summary>Enables or disables the group.</summary>
        void SetEnableDisable(int groupId, bool enable);

        /// <summary>Renames the group.</summary>
        void RenameGroup(int groupId, string newName);

        /// <summary>Marks the group deleted.</summary>
        void DeleteGroup(int groupId);

        /// <summary>Throws when the certificate may not serve as the group's certificate.</summary>
        void CheckGroupCertificate(int groupId, X509Certificate2 cert);

        /// <summary>Throws when the certificate may not serve as the certificate of the group of that name.</summary>
        void CheckGroupCertificate(int groupId, string groupName, X509Certificate2 cert);

        /// <summary>Throws when the certificate may not serve as the group's search certificate (the group certificate must issue it).</summary>
        void CheckSearchCertificate(int groupId, string groupName, X509Certificate2 searchCert, X509Certificate2 groupCert);

        /// <summary>Stores the group's certificate (DER or PEM); when checkPublicKey, a new one must keep the old public key.</summary>
        void SetGroupCertificate(int groupId, byte[] cert, bool checkPublicKey);

        /// <summary>Stores the group's search certificate (DER or PEM).</summary>
        void SetSearchCertificate(int groupId, byte[] cert);

        /// <summary>Removes the group's certificate and search certificate.</summary>
        void RemoveGroupCertificate(int groupId);

        /// <summary>The names of the groups the console user may see.</summary>
        string[] GetGroupsForUser(int userId);

        /// <summary>The names of the groups directly below the group that the console user may see.</summary>
        string[] GetSubGroupsForUser(int groupId, int userId);

        /// <summary>The names of the groups at the top of what the caller may see.</summary>
        string[] GetRootGroupsForUser(CallContext callContext);

        /// <summary>Moves a backup group into another collection or the root (group.MoveGroup).</summary>
        void MoveGroup(int groupId, int newAdminGroupId);

        /// <summary>Adds a backup group, or a collection, below the caller's collection or the root (service.AddGroup,
        /// service.AddAdminGroup); the create key is the key agents use to create accounts in it. The group password of
        /// the old console is not kept.</summary>
        void AddBackupGroup(string groupName, string createKey, string password, bool adminGroup = false);
            /// <summary>Adds a backup group or collection with the settings of the group info below its parent group (service.AddGroupInfo); returns its id.</summary>
        int AddGroupInfo(DataContract.GroupInfo groupInfo, string groupPassword);

        /// <summary>The names of all groups (the built-in admin's view).</summary>
        string[] GetGroupsForUserLegacy(int userId);

        /// <summary>The settings of the groups.</summary>
        DataContract.GroupInfo[] GetGroupInfo(int[] groupIds);

        /// <summary>The settings of the groups the caller was granted.</summary>
        DataContract.GroupInfo[] GetRootGroupsInfoForUser(CallContext callContext);

        /// <summary>The settings of the groups directly below the group that the caller may see.</summary>
        DataContract.GroupInfo[] GetGroupsInfoForUser(int groupId, CallContext callContext);

        /// <summary>The settings of the group.</summary>
        DataContract.GroupInfo GetSettings(int groupId);

        /// <summary>Changes the group's settings to those of the group info (audited).</summary>
        void SetGroupInfo(int groupId, DataContract.GroupInfo groupInfo);

        /// <summary>The console users with a role on each group.</summary>
        DataContract.GroupPermissions[] GetGroupPermissions(string[] groupNames);

        /// <summary>Grants (or with remove, takes) the roles of the users on the groups.</summary>
        void ModifyPermissions(int[] groupIds, DataContract.Permission2[] permissions);

        /// <summary>The names, Guids and keys of the group's accounts.</summary>
        Garmevan.StoragePlatform.Common.Structs.NameKeys[] GetAccountKeys(int groupId);

        /// <summary>Moves the named accounts of the group to the new group, with their licences when asked; one message per account.</summary>
        DataContract.MoveToGroupMessages[] MoveAccountsToGroup(int groupId, int newGroupId, string[] userNames, bool moveLicences);

        /// <summary>The changes of the groups after the date.</summary>
        DataContract.AuditTrail[] GetAuditTrail(System.DateTime afterDate);

        /// <summary>The plugin licences of the collection.</summary>
        DataContract.LegacyPluginInfo[] GetAdminGroupPluginInfo(int groupId);

        /// <summary>The plugin licences of the group.</summary>
        DataContract.LegacyPluginInfo[] GetPluginInformation(int groupId);

        /// <summary>The storage pools the group may use: its own and those assigned to it.</summary>
        System.Collections.Generic.List<Models.StoragePools> GetStoragePoolsForGroup(int groupId);
            /// <summary>Records the group's certificate (a group field per certificate, by thumbprint), so its earlier keys stay known.</summary>
        System.Threading.Tasks.Task RecordGroupKeys(Models.BackupGroupView backupGroup, X509Certificate2 cert);
    }
}
