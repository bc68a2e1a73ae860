using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Settings of backup accounts kept on their storage server, as group.GetUsersSettingsOnFS returns them and group.UpdateUsersSettingsOnFS takes them.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class LegacyAccountSettings
    {
        /// <summary>Name of the account (empty on an update: the accounts named in the call).</summary>
        public string userName;

        /// <summary>The settings by name.</summary>
        public XmlRpcStruct settings;
    }
}
