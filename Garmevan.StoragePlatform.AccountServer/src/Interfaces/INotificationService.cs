namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Sends the account server's notifications. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface INotificationService
    {
    }
}
