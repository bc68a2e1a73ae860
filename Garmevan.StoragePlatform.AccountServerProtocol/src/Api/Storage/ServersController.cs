using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Storage
{
    /// <summary>
    /// The class-level role list covers every action here, including the children route.
    /// </summary>
    [Authorize(Roles = "admin, storageadmin")]
    [Route("api/storage/[controller]")]
    public class ServersController : ASBaseDbApiController
    {
        private readonly StoragePlatformEntities context;

        /// <summary>
        ///     Initializes a new instance of the <see cref="Api.Storage.ServersController" /> class.
        /// </summary>
        public ServersController(IDbAccess dbAccess, StoragePlatformEntities dbContext) : base(dbAccess) {
            context = dbContext;
        }

        /// <summary>A list of all of the <see cref="BackupServers" />.</summary>
        /// <response code="200">Successfully retrieved the list of <see cref="BackupServers" />.</response>
        [HttpGet]
        [ProducesResponseType(typeof(List<dtoStorageServer>), 200)]
        public IQueryable<dtoStorageServer> GetServers() {
            // OnLine is compared with true so that a null in the database maps to false rather
            // than failing the non-nullable assignment.
            return from server in BackupServers
                   select new dtoStorageServer
                   {
                       Id = server.Id,
                       ServerName = server.ServerName,
                       ServerTypeId = server.ServerTypeId,
                       ServerGuid = server.ServerGuid,
                       StoragePoolId = server.StoragePoolId,
                       IP = server.IP,
                       Port = server.Port,
                       OnLine = server.OnLine == true,
                       NoNewAccounts = server.NoNewAccounts,
                       MirrorCompleted = server.MirrorCompleted,
                       CreatedOn = server.CreatedOn,
                       ModifiedOn = server.ModifiedOn,
                       Deleted = server.Deleted,
                       RegionId = server.RegionId
                   };
        }

        /// <summary>
        ///     Finds a <see cref="BackupServers"/> by Id or GUID
        /// </summary>
        /// <remarks>Requires the admin or storageadmin role.</remarks>
        /// <response code="200">Successfully retrieved the <see cref="BackupServers" />.</response>
        /// <response code="404">Either the <see cref="Storage Server"/> could not be found or null is passed into <paramref name="id"/>.</response>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(List<dtoStorageServer>), 200)]
        public async Task<IActionResult> GetServer(string id) {
            // The id may be a GUID or a numeric key; the GUID test comes first so a string that is
            // a GUID is never read as a number.
            int idAsInt;
            
            System.Linq.Expressions.Expression<Func<dtoStorageServer, bool>> whereExpression;
            if (id.IsGuid()) {
                whereExpression = server => server.ServerGuid == id;
            } else if (int.TryParse(id, out idAsInt)) {
                // A value that is neither a GUID nor an integer, for example "abc", gets 404
                // rather than 400, matching the not-found contract for ids.
                whereExpression = server => server.Id == idAsInt;
            } else {
                return NotFound();
            }

            // This lookup does not filter Deleted, so a deleted server is still returned here
            // while GetServerGroups reports it as not found.
            var storageServer = await BackupServers.Select(server => new dtoStorageServer
                                    {
                                        Id = server.Id,
                                        ServerName = server.ServerName,
                                        ServerTypeId = server.ServerTypeId,
                                        ServerGuid = server.ServerGuid,
                                        StoragePoolId = server.StoragePoolId,
                                        IP = server.IP,
                                        Port = server.Port,
                                        OnLine = server.OnLine == true,
                                        NoNewAccounts = server.NoNewAccounts,
                                        MirrorCompleted = server.MirrorCompleted,
                                        CreatedOn = server.CreatedOn,
                                        ModifiedOn = server.ModifiedOn,
                                        Deleted = server.Deleted,
                                        RegionId = server.RegionId
                                    })
                            .SingleOrDefaultAsync(whereExpression);
            
            if (storageServer == null) {
                return NotFound();
            }

            return Ok(storageServer);
        }

        /// <summary>
        ///     Gets the groups associated to a storage server using either the server Id or GUID.
        /// </summary>
        /// <remarks>
        ///     Requires the admin or storageadmin role.
        /// </remarks>
        /// <param name="id">The id/guid of <see cref="BackupServers"/>.</param>
        /// <param name="children">Should be 'groups'.</param>
        /// <response code="200">Successfully retrieved the list of child <see cref="Api.Group"/>s</response>
        /// <response code="400">The request was invalid, e.g. child was not 'groups'.</response>
        /// <response code="404">Either the <see cref="Storage Server"/> could not be found or null is passed into <paramref name="id"/>.</response>
        [HttpGet("{id}/{children}")]
        [ProducesResponseType(typeof(List<dtoChildren>), 200)]
        public IQueryable<dtoChildren> GetServerGroups(string id, string children) {
            // Null here means no live server matched; the cast to int? is what lets
            // SingleOrDefault tell a missing row apart from an Id of 0.
            int? serverId;
            int sId;

            if (id.IsGuid()) {
                serverId = BackupServers
                            .Where(server => server.ServerGuid == id && server.Deleted == false)
                            .Select(server => (int?)server.Id)
                            .SingleOrDefault();
            } else if (int.TryParse(id, out sId)) {
                serverId = BackupServers
                            .Where(server => server.Id == sId && server.Deleted == false)
                            .Select(server => (int?)server.Id)
                            .SingleOrDefault();
            } else {
                // The method returns a query and not an action result, so errors are raised as
                // exceptions that become status codes.
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
            
            if (!serverId.HasValue) {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // The match on "groups" is exact and case-sensitive; "Groups" or any other value gets
            // 400 after the server has already been found.
            if (children == "groups") {
                // Groups are matched by server id alone, with no filter on the groups' own state.
                return (from g in context.BackupGroupInfo
                                where g.BackupServerId == serverId
                                select new dtoChildren
                                {
                                    // Group ids are sent as strings because dtoChildren carries a
                                    // string Id.
                                    Id = g.Id.ToString(),
                                    Name = g.GroupPath
                                });
            }

            throw new HttpResponseException(HttpStatusCode.BadRequest);
        }
    }
}
