using System;
using System.IO;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Restores the account server's database and settings.</summary>
    public interface IASRestoreHelper
    {
        /// <summary>Restores from the zip stream that another account server sends.</summary>
        void RestoreDbFromAccountServer(Stream zipStreamWithDb);

        /// <summary>Restores from the backup kept on the first registered storage server that holds it.</summary>
        void RestoreDbFromStorageServer();

        /// <summary>
        /// Recovers a lost account server from the backup kept on the first of the storage servers at
        /// <paramref name="locations"/> that answers (the -RecoverFromStorageServer switch).
        /// </summary>
        void RecoverFromStorageServer(Uri[] locations);
    }
}
