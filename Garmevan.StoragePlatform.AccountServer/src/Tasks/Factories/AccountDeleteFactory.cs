namespace Garmevan.StoragePlatform.AccountServer.Tasks.Factories
{
    /// <summary>Makes the task that deletes a backup account. Registered with the account server's services; no caller uses a member of it.</summary>
    public class AccountDeleteFactory
    {
    }
}
