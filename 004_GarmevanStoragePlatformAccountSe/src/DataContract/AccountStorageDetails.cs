using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Storage of one backup account (service.GetUsersStorageDetails).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountStorageDetails
    {
    }
}
