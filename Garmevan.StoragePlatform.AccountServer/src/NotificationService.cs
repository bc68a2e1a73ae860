using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Sends the account server's notifications.</summary>
    public class NotificationService : INotificationService
    {
    }
}
