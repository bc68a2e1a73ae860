using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Settings of a backup group as the console reads and writes them (service.AddGroupInfo, GetGroups, GetGroupsInfo, GetSettings, UpdateGroupInfo).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class GroupInfo
    {
    }
}
