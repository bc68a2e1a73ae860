using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Settings of one backup account with its plug-ins, as group.GetUsersSettings returns them.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountSettingsEx : AccountSettings
    {
        /// <summary>Licence numbers of the plug-ins the account holds.</summary>
        public int[] plugins;
    }
}
