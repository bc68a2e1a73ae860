/*
 * Maintains the BackupServer rows and keeps the LegacyMapper's server cache in step: every method
 * that writes rows saves through the shared context and then clears that cache, so mapper lookups
 * reload the changed rows. Servers are added by hand or discovered by asking each non-deleted
 * storage server for its children, which is also how a missing server guid gets filled in. Remote
 * calls go through SPProxyFactory as the admin user with the password from
 * ASGlobals.GetAdminPassword. Removing a server only marks its row deleted.
 */
using System.Collections.Generic;
using System;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Sys.Server;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Keeps the rows of the servers in the table BackupServer, and the server cache of the LegacyMapper in step.</summary>
    public class OnlineServerHelper : IOnlineServerHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One context is shared by all methods; each method saves its own changes through it
        /// before clearing the cache.
        /// </summary>
        private readonly StoragePlatformEntities db;
        private readonly ILegacyMapper legacyMapper;

        public OnlineServerHelper(StoragePlatformEntities db, ILegacyMapper legacyMapper)
        {
            this.db = db;
            this.legacyMapper = legacyMapper;
        }

        /// <inheritdoc />
        public void AddServer(PresetServerType type, string serverName, int serverPort, string createKey, int? storagePoolId, CallContext callContext, string serverGuid = null)
        {
            // Any non-empty create key is refused before anything is written.
            if (!string.IsNullOrEmpty(createKey))
            {
                throw new InvalidOperationException("Joining a server with a one-time password is not available on this AccountServer");
            }

            // The name also serves as the address; a null guid from GetServerGuid still adds the
            // row, and CheckForNewServers fills it in later.
            db.BackupServer.Add(new BackupServers
            {
                ServerName = serverName,
                IP = serverName,
                Port = serverPort,
                ServerTypeId = (int)type,
                ServerGuid = serverGuid ?? GetServerGuid(serverName, serverPort),
                StoragePoolId = storagePoolId,
                CreatedOn = DateTime.UtcNow
            });
            db.SaveChanges();
            // Cleared after the save so the mapper reloads and sees the new row.
            legacyMapper.ClearServerCache();
            logger.Info("{0} {1}:{2} added by {3}", type, serverName, serverPort, callContext?.UserName);
        }

        /// <summary>The guid the server gives for itself; null when it does not answer (CheckForNewServers asks again).</summary>
        private static string GetServerGuid(string ip, int port)
        {
            try
            {
                using (var proxy = SPProxyFactory.Instance.GetProxy<ICommonServerService>(ip, port, "admin", ASGlobals.GetAdminPassword(ip, port)))
                {
                    return proxy.GetServerGuid();
                }
            }
            catch (Exception e)
            {
                // Any exception from the proxy or the call becomes null here rather than failing
                // the add.
                logger.Warn("The server {0}:{1} did not give its guid: {2}", ip, port, e.Message);
                return null;
            }
        }

        /// <inheritdoc />
        public void RemoveServer(PresetServerType type, string serverName, int serverPort)
        {
            // The key comes from the mapper's view of the servers; First throws
            // InvalidOperationException when no row has that key. The row is kept, with Deleted
            // set.
            int serverId = legacyMapper.GetServerId(serverName, serverPort, type);
            var server = db.BackupServer.First(s => s.Id == serverId);
            server.Deleted = true;
            server.ModifiedOn = DateTime.UtcNow;
            db.SaveChanges();
            legacyMapper.ClearServerCache();
            logger.Info("{0} {1}:{2} removed", type, serverName, serverPort);
        }

        /// <inheritdoc />
        public void OverrideServerIp(int serverId, string newIp, int newPort)
        {
            var server = db.BackupServer.FirstOrDefault(s => s.Id == serverId) ?? throw new ApplicationException("There is no server " + serverId);
            server.IP = newIp;
            server.Port = newPort;
            server.ModifiedOn = DateTime.UtcNow;
            db.SaveChanges();
            legacyMapper.ClearServerCache();
            logger.Info("Server {0} moved to {1}:{2}", server.ServerName, newIp, newPort);
        }
            /// <inheritdoc />
        public void UpdateStorageServer(DataContract.ServerInfo serverInfo)
        {
            // Deleted servers count as missing here, whereas OverrideServerIp also moves deleted
            // rows.
            var server = db.BackupServer.FirstOrDefault(s => s.Id == serverInfo.Id && !s.Deleted) ?? throw new ApplicationException("There is no server " + serverInfo.Id);
            server.ServerName = serverInfo.Name ?? server.ServerName;
            server.IP = serverInfo.Ip ?? server.IP;
            // A null name or address and a port of 0 mean keep the current value, so a caller can
            // change one field alone.
            server.Port = serverInfo.Port != 0 ? serverInfo.Port : server.Port;
            server.ModifiedOn = DateTime.UtcNow;
            db.SaveChanges();
            legacyMapper.ClearServerCache();
            logger.Info("Server {0} updated to {1}:{2}", server.ServerName, server.IP, server.Port);
        }

        /// <inheritdoc />
        public void CheckForNewServers()
        {
            var storageServer = (int)PresetServerType.StorageServer;
            // ToList loads the servers first, so rows added for children below are not visited in
            // this pass.
            foreach (var server in db.BackupServer.Where(s => !s.Deleted && s.ServerTypeId == storageServer).ToList())
            {
                List<BaseServerProperties> children;
                try
                {
                    using (var proxy = SPProxyFactory.Instance.GetProxy<ICommonServerService>(server.IP, server.Port, "admin", ASGlobals.GetAdminPassword(server.IP, server.Port)))
                    {
                        children = proxy.ChildServers() ?? new List<BaseServerProperties>();
                        if (string.IsNullOrEmpty(server.ServerGuid))
                        {
                            // Fills a guid that the add could not get because the server did not
                            // answer at that time.
                            server.ServerGuid = proxy.GetServerGuid();
                        }
                    }

                    server.OnLine = true;
                }
                catch (Exception e)
                {
                    logger.Warn("The server {0}:{1} did not answer: {2}", server.IP, server.Port, e.Message);
                    // The offline mark is saved at once, since continue skips the save at the end
                    // of the loop body.
                    server.OnLine = false;
                    db.SaveChanges();
                    continue;
                }

                // Children without a guid are skipped; a child whose guid matches a non-deleted
                // row is taken as already known.
                foreach (var child in children.Where(c => !string.IsNullOrEmpty(c.ServerGuid)))
                {
                    if (db.BackupServer.Any(s => s.ServerGuid == child.ServerGuid && !s.Deleted))
                    {
                        continue;
                    }

                    db.BackupServer.Add(new BackupServers
                    {
                        ServerName = child.Host,
                        IP = child.Host,
                        Port = child.Port,
                        ServerTypeId = child.ServerType,
                        ServerGuid = child.ServerGuid,
                        StoragePoolId = child.StoragePoolId,
                        RegionId = child.RegionId,
                        CreatedOn = DateTime.UtcNow,
                    });
                    logger.Info("New server {0}:{1} found through {2}:{3}", child.Host, child.Port, server.IP, server.Port);
                }

                // Saved once per server, so the online state, any filled guid and the children
                // found are written before the next server is asked.
                db.SaveChanges();
            }

            legacyMapper.ClearServerCache();
        }
    }
}
