namespace Garmevan.StoragePlatform.Common.Interface
{
    /// <summary>The servers that this server knows of; the account server registers the process-wide instance. No caller reads a member yet.</summary>
    public interface IServerRepository
    {
    }
}
