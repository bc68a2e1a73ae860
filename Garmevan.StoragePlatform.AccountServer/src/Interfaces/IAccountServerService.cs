using System.IO;

using Garmevan.StoragePlatform.Common.Sys.Server;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account server's own server operations (/sys/server) on top of the common server contract.</summary>
    public interface IAccountServerService : ICommonServerService
    {
        /// <summary>Clears the cached keys of one account; answers a status message.</summary>
        string ClearKey(string accountGuid);

        /// <summary>Clears every cached key; answers a status message.</summary>
        string ClearKeys();

        /// <summary>Restores the database from the zip stream that another account server sends.</summary>
        void RestoreDatabase(Stream zipStreamWithDb);

        /// <summary>Queues a licence check-in.</summary>
        void QueueCheckIn();

        /// <summary>Whether the caller may see the account.</summary>
        bool DoesUserHaveAccessToAccount(string accountGuid);
    }
}
