namespace Garmevan.StoragePlatform.AccountServer.Tasks.Factories
{
    /// <summary>Makes the task that adds a backup group. Registered with the account server's services; no caller uses a member of it.</summary>
    public class AddGroupFactory
    {
    }
}
