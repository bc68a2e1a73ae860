using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A new console user as service.AddUserAccess3 takes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CreateUserAccessInfo
    {
        /// <summary>Full name of the user.</summary>
        public string fullName;

        /// <summary>Description of the user.</summary>
        public string description;

        /// <summary>Password of the user.</summary>
        public string password;

        /// <summary>Whether the user administers all groups.</summary>
        public bool admin;

        /// <summary>Whether the user owns its tenant.</summary>
        public bool tenantOwner;

        /// <summary>Name of the collection the user administers (empty: none).</summary>
        public string adminGroup;

        /// <summary>Whether the user may only read.</summary>
        public bool readOnly;

        /// <summary>Name of the access role of the user (empty: none).</summary>
        public string role;

        /// <summary>Whether the user administers the storage.</summary>
        public bool storageAdmin;

        /// <summary>E-mail address of the user.</summary>
        public string emailAddress;

        /// <summary>Phone number of the user.</summary>
        public string phoneNumber;
    }
}
