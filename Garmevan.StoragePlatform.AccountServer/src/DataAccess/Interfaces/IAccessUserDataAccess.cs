namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces
{
    /// <summary>Data access of the console users (table AccessUsers). Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IAccessUserDataAccess
    {
    }
}
