namespace Garmevan.StoragePlatform.AccountServer.Tasks.Factories
{
    /// <summary>Makes the task that updates the settings on the storage servers. Registered with the account server's services; no caller uses a member of it.</summary>
    public class UpdateSettingsOnSSFactory
    {
    }
}
