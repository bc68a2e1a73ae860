namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>The account server's update service.</summary>
    public class UpdateService : IUpdateService
    {
    }
}
