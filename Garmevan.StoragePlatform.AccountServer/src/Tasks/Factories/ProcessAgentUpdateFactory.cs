namespace Garmevan.StoragePlatform.AccountServer.Tasks.Factories
{
    /// <summary>Makes the task that processes an agent's update. Registered with the account server's services; no caller uses a member of it.</summary>
    public class ProcessAgentUpdateFactory
    {
    }
}
