/*
 * Pushes a platform update to servers listed in the BackupServer table. UpdateServers accepts only
 * the "update" action and takes the first update file whose name contains the version text. It
 * selects the targets through SelectServers and asks each server's system API to apply that file.
 * The answer is plain text with one line per server. A failure on one server is logged and written
 * into its line without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.api.system;
using Garmevan.StoragePlatform.Common.Interface;

using NLog;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The account server's update helper: the platform's own, and the updates of the servers in BackupServer.</summary>
    public class ASUpdateHelper : SPUpdateHelper, IASUpdateHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;

        public ASUpdateHelper(IUtilitiesHelper utilitiesHelper, ISPInstallHelper installHelper, ISPConcurrentHelper concurrentHelper, StoragePlatformEntities db)
            : base(utilitiesHelper, installHelper, concurrentHelper)
        {
            this.db = db;
        }

        /// <inheritdoc />
        public string UpdateServers(string action, string version, string idOrIpPortOrGuid, string storagePool)
        {
            // Any other action gets a message string back instead of an exception.
            if (!"update".SameText(action))
            {
                return "Unknown action: " + action;
            }

            // The version is matched as a case-insensitive substring of the file name, so "7.1"
            // matches any file name containing that text. The first match in the order
            // GetUpdateFiles returns is used.
            var fileName = GetUpdateFiles().FirstOrDefault(f => f.IndexOf(version, StringComparison.OrdinalIgnoreCase) >= 0);
            if (fileName == null)
            {
                return "No update file found for version " + version;
            }

            var result = new StringBuilder();
            // An empty selection returns an empty string.
            foreach (var server in SelectServers(idOrIpPortOrGuid, storagePool))
            {
                var ipPort = server.IP + ":" + server.Port.ToString(CultureInfo.InvariantCulture);
                try
                {
                    // Each server is reached at its own IP and port, using the password ASGlobals
                    // gives for that address. The proxy is disposed after each call.
                    using (var proxy = new SPSystemApiServiceProxy(server.IP, server.Port, "admin", ASGlobals.GetAdminPassword(server.IP, server.Port), true))
                    {
                        result.AppendLine(ipPort + ": " + proxy.Update(fileName));
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Could not update the server at {0}", ipPort);
                    result.AppendLine(ipPort + ": " + ex.Message);
                }
            }

            return result.ToString();
        }

        /// <summary>The servers (not deleted) that the list names, in the pool when one is named (by id or name).</summary>
        private List<BackupServers> SelectServers(string idOrIpPortOrGuid, string storagePool)
        {
            // Live servers are loaded into memory first, so the filters below run on the list.
            var servers = db.BackupServer.Where(s => !s.Deleted).ToList();
            if (!string.IsNullOrEmpty(storagePool))
            {
                // Pools are loaded so the id can be compared as text; a pool matches on its id or
                // its name. An unknown pool leaves no servers at all, not every server.
                var pool = db.StoragePool.ToList().FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == storagePool || p.Name.SameText(storagePool));
                servers = pool == null ? new List<BackupServers>() : servers.Where(s => s.StoragePoolId == pool.Id).ToList();
            }

            // "*" keeps every server left after the pool filter. Any other text is read as a
            // comma-separated list.
            if (idOrIpPortOrGuid == "*")
            {
                return servers;
            }

            var names = idOrIpPortOrGuid.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList();
            return servers.Where(s => names.Any(n => n == s.Id.ToString(CultureInfo.InvariantCulture)
                                                     || n.SameText(s.IP + ":" + s.Port.ToString(CultureInfo.InvariantCulture))
                                                     || n.SameText(s.ServerGuid))).ToList();
        }
    }
}
