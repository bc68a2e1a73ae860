namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces
{
    /// <summary>Data access of the backup groups (table BackupGroup). Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IGroupDataAccess
    {
    }
}
