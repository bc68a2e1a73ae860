namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Cleans up the update files of the platform and the console.</summary>
    public class UpdateCleaner : IUpdateCleaner
    {
    }
}
