namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Performance figures of the account server. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IASPerformanceHelper
    {
    }
}
