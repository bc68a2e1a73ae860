using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Settings of a backup group as the console reads and writes them (service.AddGroupInfo, GetGroupsSettings, GetGroupsInfo; group.GetSettings, UpdateSettings).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class GroupInfo
    {
        /// <summary>Id of the group.</summary>
        public int id;

        /// <summary>Name of the group.</summary>
        public string name;

        /// <summary>Name of the collection the group is in (empty: the root).</summary>
        public string parentGroup;

        /// <summary>Whether the group is a collection (a group of groups).</summary>
        public bool adminGroup;

        /// <summary>Key agents use to create accounts in the group.</summary>
        public string createKey;

        /// <summary>Number of accounts the group may hold (0: no limit).</summary>
        public int maxUsers;

        /// <summary>Storage limit of the group in GB (0: none).</summary>
        public int maxSize;

        /// <summary>Limit in MB of new accounts of the group.</summary>
        public int defaultLimit;

        /// <summary>Whether the group is disabled.</summary>
        public bool disabled;

        /// <summary>Whether the group's accounts are evaluation accounts.</summary>
        public bool demo;

        /// <summary>Number of accounts in the group.</summary>
        public int accounts;

        /// <summary>Addresses that get the group's notifications.</summary>
        public string notificationEmails;

        /// <summary>Message the group's clients show.</summary>
        public string groupMessage;

        /// <summary>Advert URL the group's clients show.</summary>
        public string advertUrl;
    }
}
