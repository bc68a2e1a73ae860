using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A backup account as the console lists it (service.GetUserDataList).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountInfo
    {
    }
}
