using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers
{
    /// <summary>Data access of the backup groups (table BackupGroup).</summary>
    public class GroupDataAccess : IGroupDataAccess
    {
    }
}
