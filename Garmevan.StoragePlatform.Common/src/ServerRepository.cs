using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>The servers that this server knows of; the account server registers the process-wide instance. No caller reads a member yet.</summary>
    public class ServerRepository : IServerRepository
    {
        public static readonly ServerRepository Instance = new ServerRepository();
    }
}
