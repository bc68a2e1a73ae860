namespace Garmevan.StoragePlatform.Common.Interface
{
    /// <summary>The faults of connections to other servers; the account server registers the process-wide instance. No caller reads a member yet.</summary>
    public interface IServerConnectionFaults
    {
    }
}
