using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A permission change of service.ModifyPermissionsForBackupGroups.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Permission2
    {
    }
}
