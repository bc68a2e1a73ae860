using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A row of service.GetBackupAnalysis.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class BackupAnalysis
    {
    }
}
