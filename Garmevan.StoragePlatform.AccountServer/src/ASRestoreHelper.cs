/*
 * Replaces the account server's database with a backup read from a stream. The stream comes either
 * straight from another account server, or from a storage server asked for the file named by
 * ASServerSyncHelper.DatabaseBackupFileName. Storage servers are tried in order until one
 * succeeds, and only the first success is restored. After any restore the legacy mapper's group,
 * account and server caches are cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Sys.Server;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Restores the account server's database from its backup (DatabaseBackup): one sent by another account server, or
    /// the one a storage server keeps (ASServerSyncHelper.BackupServerFiles sends it there).
    /// </summary>
    public class ASRestoreHelper : IASRestoreHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;
        private readonly IDBManager dbManager;
        private readonly ISPProxyFactory proxyFactory;
        private readonly ILegacyMapper legacyMapper;

        public ASRestoreHelper(StoragePlatformEntities db, IDBManager dbManager, ISPProxyFactory proxyFactory, ILegacyMapper legacyMapper)
        {
            this.db = db;
            this.dbManager = dbManager;
            this.proxyFactory = proxyFactory;
            this.legacyMapper = legacyMapper;
        }

        /// <inheritdoc />
        public void RestoreDbFromAccountServer(Stream zipStreamWithDb)
        {
            Restore(zipStreamWithDb, "another AccountServer");
        }

        /// <inheritdoc />
        public void RestoreDbFromStorageServer()
        {
            var storageServer = (int)PresetServerType.StorageServer;
            RestoreFromFirst(db.BackupServer.Where(s => !s.Deleted && s.ServerTypeId == storageServer).ToList().Select(s => new Uri("https://" + s.IP + ":" + s.Port)));
        }

        /// <inheritdoc />
        public void RecoverFromStorageServer(Uri[] locations)
        {
            // The databases and the entities' connection string are set up first, so the restore
            // has a database to write into.
            dbManager.EnsureDatabasesExist();
            dbManager.SetEntitiesConnectionString();
            RestoreFromFirst(locations);
        }

        /// <summary>Restores from the first of the storage servers at <paramref name="locations"/> that gives the backup.</summary>
        private void RestoreFromFirst(IEnumerable<Uri> locations)
        {
            // The last failure becomes the inner exception of the final error. With no locations
            // at all the loop is skipped and the error has no inner exception.
            Exception last = null;
            foreach (var location in locations)
            {
                try
                {
                    RestoreFrom(location.Host, location.Port);
                    // Returning here leaves the remaining locations untried.
                    return;
                }
                catch (Exception e)
                {
                    logger.Warn("Could not recover from the StorageServer at {0}: {1}", location.Authority, e.Message);
                    last = e;
                }
            }

            throw new InvalidOperationException("No StorageServer could give the AccountServer's backup", last);
        }

        private void RestoreFrom(string host, int port)
        {
            // When the database has no row for host:port, GetAdminPassword falls back to the
            // account server's own admin password.
            using (var proxy = proxyFactory.GetProxy<ICommonServerService>(host, port, "admin", ASGlobals.GetAdminPassword(host, port)))
            using (var remote = proxy.RetrieveServerBackup(Globals.ExistingCallContext, ASServerSyncHelper.DatabaseBackupFileName))
            {
                Restore(remote, host + ":" + port);
            }
        }

        private void Restore(Stream backup, string source)
        {
            // The zip reader needs a stream it can seek.
            using (var copy = new MemoryStream())
            {
                // The whole backup is held in memory for the read.
                backup.CopyTo(copy);
                copy.Position = 0;
                var rows = DatabaseBackup.Read(DBManager.ConnectionString, copy);
                logger.Info("Database restored from {0}: {1} rows", source, rows);
            }

            // The caches are cleared after the read so they do not keep entries built from the
            // data that was just replaced.
            legacyMapper.ClearGroupCache();
            legacyMapper.ClearAccountCache();
            legacyMapper.ClearServerCache();
        }
    }
}
