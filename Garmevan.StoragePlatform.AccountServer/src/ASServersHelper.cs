/*
 * Reads the server rows of the BackupServer table and turns them into the shapes its callers need:
 * base server properties, server info, storage server details and "ip:port" strings. Every query
 * leaves out rows marked Deleted, and the storage variants also keep only the storage server type.
 * The public methods build a filtered query and pass it to one of three private projectors. Each
 * projector sets the sort order and loads the rows with ToList before the objects are built in
 * memory. The database context comes in through the constructor and is shared by all calls; the
 * helper keeps no other state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The servers of the platform as the account server's database lists them (deleted ones left out).</summary>
    public class ASServersHelper : SPServersHelper, IASServersHelper
    {
        /// <summary>
        /// Every query runs on this context; the helper never disposes it.
        /// </summary>
        private readonly StoragePlatformEntities db;

        /// <summary>Creates the helper over the database.</summary>
        public ASServersHelper(StoragePlatformEntities db)
        {
            this.db = db;
        }

        /// <summary>The servers below the account server: every server it lists.</summary>
        public override List<BaseServerProperties> ChildServers()
        {
            // ToList runs the filtered query sorted by Id before Select, so the objects are built
            // in memory and not translated to SQL. Sorting by Id gives the same order on each call
            // while the table is unchanged.
            return db.BackupServer.Where(s => !s.Deleted).OrderBy(s => s.Id).ToList()
                .Select(s => new BaseServerProperties
                {
                    ServerType = s.ServerTypeId,
                    Host = s.IP,
                    Port = s.Port,
                    ServerGuid = s.ServerGuid,
                    StoragePoolId = s.StoragePoolId,
                    RegionId = s.RegionId,
                })
                .ToList();
        }

        /// <inheritdoc />
        public List<string> GetStorageServers()
        {
            // The enum is cast to an int local first, so the query compares the type column with a
            // plain integer value.
            var storageServer = (int)PresetServerType.StorageServer;
            return IpPorts(db.BackupServer.Where(s => !s.Deleted && s.ServerTypeId == storageServer));
        }

        /// <inheritdoc />
        public List<string> GetStorageServers(int groupId)
        {
            var storageServer = (int)PresetServerType.StorageServer;
            // The pool ids are cast to int? so they can be compared with the nullable
            // StoragePoolId of a server row. A server with no pool matches none of them and is
            // left out.
            var pools = db.GetStoragePoolsForGroupFunc(groupId).Select(p => (int?)p.Id);
            return IpPorts(db.BackupServer.Where(s => !s.Deleted && s.ServerTypeId == storageServer && pools.Contains(s.StoragePoolId)));
        }

        /// <inheritdoc />
        public List<BaseServerProperties> GetServers()
        {
            // This list is sorted by server name, not by Id, and carries no pool or region.
            return db.BackupServer.Where(s => !s.Deleted).OrderBy(s => s.ServerName).ToList()
                .Select(s => new BaseServerProperties { ServerType = s.ServerTypeId, Host = s.IP, Port = s.Port, ServerGuid = s.ServerGuid })
                .ToList();
        }

        /// <inheritdoc />
        public List<ServerInfo> GetServerInfo()
        {
            var servers = ToServerInfo(db.BackupServer.Where(s => !s.Deleted));
            var settings = ASGlobals.Settings;
            // When no listed row has this server's own GUID, the account server is put at the
            // front, built from its settings. It gets the machine name, the slave or master type
            // according to IsSlave, and the first public address, which is null when PublicIp is
            // null or empty. This way the local server is listed even when it has no row of its
            // own.
            if (!servers.Any(s => s.Guid == settings.ServerGuid))
            {
                servers.Insert(0, new ServerInfo
                {
                    Name = Environment.MachineName,
                    ServerType = (int)(settings.IsSlave ? PresetServerType.SlaveAccountServer : PresetServerType.MasterAccountServer),
                    Guid = settings.ServerGuid,
                    Ip = settings.PublicIp?.FirstOrDefault(),
                    Port = settings.PublicPort,
                });
            }

            // Apart from the inserted local entry, the list is sorted by server name.
            return servers;
        }

        /// <inheritdoc />
        public List<ServerInfo> GetServerInfo(PresetServerType type)
        {
            var typeId = (int)type;
            return ToServerInfo(db.BackupServer.Where(s => !s.Deleted && s.ServerTypeId == typeId));
        }

        /// <inheritdoc />
        public List<StorageServerInfo> GetStorageServerInfo()
        {
            var storageServer = (int)PresetServerType.StorageServer;
            return ToStorageServerInfo(db.BackupServer.Where(s => !s.Deleted && s.ServerTypeId == storageServer));
        }

        /// <inheritdoc />
        public List<StorageServerInfo> GetStorageServerInfo(int storagePoolId)
        {
            var storageServer = (int)PresetServerType.StorageServer;
            return ToStorageServerInfo(db.BackupServer.Where(s => !s.Deleted && s.ServerTypeId == storageServer && s.StoragePoolId == storagePoolId));
        }

        /// <summary>
        /// Rows are loaded sorted by name before projection. A null OnLine, DiskSize, FreeSpace or
        /// StoragePoolId becomes false, 0, 0 or 0.
        /// </summary>
        private static List<StorageServerInfo> ToStorageServerInfo(IQueryable<BackupServers> servers)
        {
            return servers.OrderBy(s => s.ServerName).ToList()
                .Select(s => new StorageServerInfo
                {
                    id = s.Id, name = s.ServerName, guid = s.ServerGuid, ip = s.IP, port = s.Port, online = s.OnLine ?? false,
                    diskSize = s.DiskSize ?? 0, freeSpace = s.FreeSpace ?? 0, noNewAccounts = s.NoNewAccounts, storagePoolId = s.StoragePoolId ?? 0
                })
                .ToList();
        }

        /// <summary>
        /// Rows are sorted by name and loaded before the info objects are built.
        /// </summary>
        private static List<ServerInfo> ToServerInfo(IQueryable<BackupServers> servers)
        {
            return servers.OrderBy(s => s.ServerName).ToList()
                .Select(s => new ServerInfo { Id = s.Id, Name = s.ServerName, ServerType = s.ServerTypeId, Guid = s.ServerGuid, Ip = s.IP, Port = s.Port })
                .ToList();
        }

        private static List<string> IpPorts(IQueryable<BackupServers> servers)
        {
            return servers.OrderBy(s => s.IP).ThenBy(s => s.Port).Select(s => new { s.IP, s.Port }).ToList()
                .Select(s => s.IP + ":" + s.Port.ToString(CultureInfo.InvariantCulture)).ToList();
        }
    }
}
