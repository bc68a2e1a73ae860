namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Enums
{
    /// <summary>How a notification is sent.</summary>
    public enum NotificationType
    {
        /// <summary>By e-mail.</summary>
        Email = 1
    }
}
