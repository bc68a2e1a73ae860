using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>The faults of connections to other servers; the account server registers the process-wide instance. No caller reads a member yet.</summary>
    public class ServerConnectionFaults : IServerConnectionFaults
    {
        public static readonly ServerConnectionFaults Instance = new ServerConnectionFaults();
    }
}
