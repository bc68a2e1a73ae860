/*
 * Pushes the database's state out to the servers it lists. BackupServerFiles writes a database
 * backup next to the shared server backup and streams both files to every storage server not
 * marked offline. SyncAdminPasswords logs on to each storage server that has a pending OldPassword
 * and sets its current password. SyncSettingsToServers sends each stored setting to the servers it
 * targets. In all three, one server failing does not stop the others, except in BackupServerFiles
 * when throwErrors is set.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.api.system;

using NLog;

using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Brings the storage servers in line with the database. A password change leaves the password that a server still
    /// has in BackupServer.OldPassword (encrypted with the activation key); the server is then logged on to with it and
    /// told the new one, and OldPassword is cleared. A server that cannot be reached keeps OldPassword for the next sync.
    /// </summary>
    public class ASServerSyncHelper : IASServerSyncHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;
        private readonly ISPProxyFactory proxyFactory;
        private readonly ISPServerBackupHelper serverBackupHelper;

        /// <summary>Creates the helper over the database and the proxies to the servers.</summary>
        public ASServerSyncHelper(StoragePlatformEntities db, ISPProxyFactory proxyFactory, ISPServerBackupHelper serverBackupHelper)
        {
            this.db = db;
            this.proxyFactory = proxyFactory;
            this.serverBackupHelper = serverBackupHelper;
        }

        /// <summary>
        /// The name under which the account server's database backup is kept on the storage servers: it carries the first
        /// group of the activation key, which a recovering account server still has (its new server GUID is unrelated).
        /// </summary>
        public static string DatabaseBackupFileName => "AccountServer_" + ASGlobals.Settings.ActivationKey.GetGuidRecoveryPart() + ".ServerBackup.bak";

        /// <inheritdoc />
        public void BackupServerFiles(bool includeInstallationFolder, bool throwErrors)
        {
            try
            {
                // The shared backup runs first; a failure here with throwErrors false is caught by
                // the outer handler, and no file is sent.
                serverBackupHelper.BackupServerFiles(includeInstallationFolder, throwErrors);
                var backupFolder = Globals.BaseSettings.ServerBackupPath;
                Directory.CreateDirectory(backupFolder);
                var databaseBackup = Path.Combine(backupFolder, DatabaseBackupFileName);
                using (var file = File.Create(databaseBackup))
                {
                    DatabaseBackup.Write(DBManager.ConnectionString, file);
                }

                // Only files that exist are sent, so a missing Backup.zip leaves just the database
                // backup.
                var files = new[] { databaseBackup, Path.Combine(backupFolder, "Backup.zip") }.Where(File.Exists).ToList();
                var storageServer = (int)PresetServerType.StorageServer;
                // Only servers whose OnLine is false are left out of the list.
                foreach (var server in db.BackupServer.Where(s => !s.Deleted && s.OnLine != false && s.ServerTypeId == storageServer).ToList())
                {
                    try
                    {
                        using (var proxy = proxyFactory.GetProxy<ICommonServerService>(server.IP, server.Port, "admin", ASGlobals.GetAdminPassword(server.IP, server.Port)))
                        {
                            // The proxy call hands back the stream to write into through the ref
                            // argument.
                            Stream segments = null;
                            using (var transaction = proxy.StoreFilesFromSegments(ref segments))
                            {
                                foreach (var path in files)
                                {
                                    var name = Path.GetFileName(path);
                                    // The database backup keeps its name, so RetrieveServerBackup
                                    // can later ask for it by DatabaseBackupFileName; other files
                                    // go under the name GetRecoveryFileName returns.
                                    var header = ("FileName=" + (name == DatabaseBackupFileName ? name : name.GetRecoveryFileName())).ToUtf8();
                                    // Each file is framed as an Int64 header length, the UTF-8
                                    // header, an Int64 file length, then the file bytes.
                                    segments.WriteInt64(header.Length);
                                    segments.Write(header);
                                    using (var file = File.OpenRead(path))
                                    {
                                        segments.WriteInt64(file.Length);
                                        file.CopyTo(segments);
                                    }
                                }

                                // A header length of zero ends the sequence of files.
                                segments.WriteInt64(0);
                                // The transaction is marked completed only after every file is
                                // written; an exception before this line leaves it unmarked when
                                // it is disposed.
                                transaction.Completed = true;
                            }
                        }

                        logger.Info("Server backup sent to the StorageServer at {0}:{1}", server.IP, server.Port);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Could not send the server backup to the StorageServer at {0}:{1}: {2}", server.IP, server.Port, e.Message);
                        // With throwErrors the first failing server stops the loop, and the outer
                        // catch filter lets the exception through to the caller.
                        if (throwErrors)
                        {
                            throw;
                        }
                    }
                }
            }
            catch (Exception e) when (!throwErrors)
            {
                // This catch is reached only when throwErrors is false, and it handles failures in
                // the steps before the per-server loop.
                logger.Error(e, "Could not back up the AccountServer: " + e.Message);
            }
        }

        /// <inheritdoc />
        public void SyncAdminPasswords()
        {
            var activationKey = ASGlobals.Settings.ActivationKey;
            var storageServer = (int)PresetServerType.StorageServer;
            // The left join keeps servers without a pool (PoolPassword null). Only servers with a
            // pending OldPassword are picked.
            var servers = (from s in db.BackupServer
                           join p in db.StoragePool on s.StoragePoolId equals p.Id into pools
                           from p in pools.DefaultIfEmpty()
                           where !s.Deleted && s.ServerTypeId == storageServer && s.OldPassword != null
                           select new { Server = s, PoolPassword = p.Password }).ToList();
            foreach (var entry in servers)
            {
                var server = entry.Server;
                // The invariant culture keeps the port's digits the same whatever the thread's
                // culture.
                var ipPort = server.IP + ":" + server.Port.ToString(CultureInfo.InvariantCulture);
                try
                {
                    // A pool password, when present, wins over the account server's admin
                    // password, matching GetAdminPassword.
                    var newPassword = entry.PoolPassword == null ? ASGlobals.Settings.AdminPass : entry.PoolPassword.DecryptWithAesCBC(activationKey);
                    // The server still has its old password, so that is the one used to log on.
                    using (var proxy = proxyFactory.GetProxy<ICommonServerService>(ipPort, "admin", server.OldPassword.DecryptWithAesCBC(activationKey), true))
                    {
                        if (!proxy.ChangeAdminPassword(newPassword))
                        {
                            logger.Warn("The StorageServer at {0} refused the new admin password", ipPort);
                            // OldPassword is left set, so a refused server is tried again on the
                            // next sync.
                            continue;
                        }
                    }

                    server.OldPassword = null;
                    // Each success is saved at once, so it is kept even if a later server fails.
                    db.SaveChanges();
                    logger.Info("Admin password of the StorageServer at {0} changed", ipPort);
                }
                catch (Exception e)
                {
                    // Failures, including one decrypting the passwords, leave OldPassword set for
                    // the next sync.
                    logger.Warn(e, "The admin password of the StorageServer at {0} could not be changed: {1}", ipPort, e.Message);
                }
            }
        }

        /// <inheritdoc />
        public void SyncSettingsToServers()
        {
            // The servers are loaded once and filtered in memory for each setting.
            var servers = db.BackupServer.Where(s => !s.Deleted).ToList();
            foreach (var setting in new BackupServerSettingCollection().Load())
            {
                // A setting with a ServerId targets that one server alone. Otherwise the server
                // type must match, and the region and pool must match only when the setting names
                // them. For example, ServerTypeId of the storage server, RegionId 3 and no pool
                // targets every storage server in region 3.
                var targets = servers.Where(s => setting.ServerId.HasValue
                    ? s.Id == setting.ServerId.Value
                    : s.ServerTypeId == setting.ServerTypeId &&
                      (!setting.RegionId.HasValue || s.RegionId == setting.RegionId) &&
                      (!setting.StoragePoolId.HasValue || s.StoragePoolId == setting.StoragePoolId));
                foreach (var server in targets)
                {
                    try
                    {
                        // A new connection is opened for each pair of setting and server.
                        using (var proxy = new SPSystemApiServiceProxy(server.IP, server.Port, "admin", ASGlobals.GetAdminPassword(server.IP, server.Port), true))
                        {
                            proxy.SetSettings(setting.Xml);
                        }

                        logger.Info("Setting {0} sent to the server at {1}:{2}", setting.Name, server.IP, server.Port);
                    }
                    catch (Exception e)
                    {
                        // A server that fails is logged and skipped; the others still get the
                        // setting.
                        logger.Warn(e, "Setting {0} could not be sent to the server at {1}:{2}: {3}", setting.Name, server.IP, server.Port, e.Message);
                    }
                }
            }
        }
    }
}
