namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>The account server's update service. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IUpdateService
    {
    }
}
