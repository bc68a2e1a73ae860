/*
 * Exposes HTTP endpoints to list, read, create, update and delete storage pool records, and to
 * list the groups or servers placed in a pool. Reads mostly go through the inherited StoragePools
 * and BackupServers queries and are projected into dtoStoragePool or dtoChildren. Writes go
 * through the injected context and SaveChangesAsync. Updates change only the fields the request
 * supplies. Deletion runs inside a transaction and refuses to remove a pool that still holds live
 * servers or is assigned to live groups, after first unlinking groups already flagged deleted.
 */
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Storage
{
    /// <summary>
    /// Responsible for CRUD operations on the Storage Pools table in the database. 
    /// </summary>
    [Route("api/storage/[controller]")]
    public class PoolsController : ASBaseDbApiController
    {
        /// <summary>
        /// Database context injected by the constructor; every insert, update and delete in this
        /// controller goes through it.
        /// </summary>
        private readonly StoragePlatformEntities context;

        /// <summary>
        /// dbAccess is handed to the base controller, while dbContext is kept for writes and for
        /// the delete transaction.
        /// </summary>
        public PoolsController(IDbAccess dbAccess,StoragePlatformEntities dbContext) : base(dbAccess)
        {
            context = dbContext;
        }

        /// <summary>
        /// Returns all storage pools
        /// </summary>
        /// <returns></returns>
        /// <response code="200">Pool Returned</response>
        [Authorize(Roles = "admin,storageadmin")]
        [ProducesResponseType(typeof(List<AccountServer.DataTransferObjects.dtoStoragePool>), 200)]
        [HttpGet]
        public IQueryable<dtoStoragePool> GetPools()
        {
            // The projection is returned as a query, so the database runs it when the result is
            // enumerated; SpaceManagementType is stored as an int and cast to the enum here.
            return StoragePools.Select(pool => new dtoStoragePool
            {
                Id = pool.Id,
                Name = pool.Name,
                SpaceManagementType = (AccountServer.Enums.SpaceManagementType)pool.SpaceManagementType,
                Threshold = pool.Threshold,
                RegionId = pool.RegionId
            }
            );
        }

        /// <summary>
        /// Returns a specific storage pool. 
        /// </summary>
        /// <returns></returns>
        /// <response code="200">Pool Returned</response>
        /// <response code="404">Pool not found</response>
        [Authorize(Roles = "admin,storageadmin")]
        [ProducesResponseType(typeof(AccountServer.DataTransferObjects.dtoStoragePool), 200)]
        [HttpGet("{id}")]
        public async Task<IActionResult> GetPool(int id)
        {
            // The filter runs after projecting but compares the dto Id, which is copied from
            // pool.Id, so this is a lookup by key that yields null when no pool matches.
            var pool = await StoragePools
                .Select(pool => new dtoStoragePool
                {
                    Id = pool.Id,
                    Name = pool.Name,
                    SpaceManagementType = (AccountServer.Enums.SpaceManagementType)pool.SpaceManagementType,
                    Threshold = pool.Threshold,
                    RegionId = pool.RegionId
                }
                )
                .SingleOrDefaultAsync(b => b.Id == id);

            if (pool == null)
            {
                return NotFound();
            }

            return Ok(pool);
        }

        /// <summary>
        /// Create a new pool entry in the StoragePools table
        /// </summary>
        /// <returns></returns>
        /// <response code="201">Pool created</response>
        [Authorize(Roles = "admin")]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] dtoStoragePool dtoPool)
        {
            // A body that fails model validation is rejected before any database access.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Names must be unique on create; an exact match against an existing pool returns 400
            // with the error keyed to Name.
            if (await StoragePools.AnyAsync(b => b.Name == dtoPool.Name))
            {
                return BadRequest(GetModelStateError("Name", "Storage Pool already exists with that name"));
            }

            // A missing SpaceManagementType falls back to the enum's default value, which is
            // stored as 0.
            var dbPool = new StoragePools
            {
                Name = dtoPool.Name,
                SpaceManagementType = (int)dtoPool.SpaceManagementType.GetValueOrDefault(),
                Threshold = dtoPool.Threshold,
                RegionId = dtoPool.RegionId
            };

            context.StoragePool.Add(dbPool);

            await context.SaveChangesAsync();

            // The key is assigned during SaveChangesAsync; copying it back lets the 201 body carry
            // the new Id, and the location points at GetPool with that id.
            dtoPool.Id = dbPool.Id;

            Logger.Info("Storage pool '{0}' has been added".FormatWith(dbPool.Name));

            return new CreatedAtActionResult(nameof(GetPool), "Pools", new { id = dbPool.Id }, dtoPool);
        }

        /// <summary>
        /// Updates details about the specific storage pool
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dtoPool"></param>
        /// <returns></returns>
        /// <response code="204">Pool details updated successfully</response>
        [Authorize(Roles = "admin,storageadmin")]
        [HttpPut("{id}")]
        public async Task<IActionResult> Put(int id, [FromBody] AccountServer.DataTransferObjects.dtoStoragePool dtoPool)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            //Get the pool
            var dbPool = await context.StoragePool.FindAsync(id);

            // An unknown id returns 404 before any field is examined.
            if (dbPool == null)
            {
                return NotFound();
            }

            // Each property left null in the body keeps its stored value. A name that is only
            // whitespace, such as "  ", trims to empty and returns 400, but a valid name is stored
            // untrimmed.
            if (dtoPool.Name != null)
            {
                if (dtoPool.Name.Trim() == string.Empty)
                    return BadRequest(GetModelStateError("Name", "Pool name may not be empty"));

                dbPool.Name = dtoPool.Name;
            }

            if (dtoPool.SpaceManagementType != null)
            {
                dbPool.SpaceManagementType = (int)dtoPool.SpaceManagementType;
            }

            if (dtoPool.Threshold != null)
            {
                dbPool.Threshold = dtoPool.Threshold;
            }

            if (dtoPool.RegionId != null)
            {
                dbPool.RegionId = dtoPool.RegionId;
            }

            // Only the properties assigned above change; a body with every field null still saves
            // and returns 204.
            await context.SaveChangesAsync();

            Logger.Info("StoragePool {0} has been updated".FormatWith(dbPool.Name));

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes a specific pool
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <response code="200">Success</response>
        /// <response code="400">Bad Request</response>
        /// <response code="404">Pool not found</response>
        [Authorize(Roles = "admin")]
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            // Every early return leaves the using block without a commit, so disposing the
            // transaction rolls it back; only the successful path commits.
            using (var tx = context.Database.BeginTransaction())
            {
                //See if pool exists
                var pool = await context.StoragePool.FindAsync(id);

                if (pool == null)
                {
                    return NotFound();
                }

                //Check pool is empty
                if (context.BackupServer.Any(s =>s.Deleted==false && s.StoragePoolId==id))
                {
                    return BadRequest("Storage pool '{0}' is not empty".FormatWith(pool.Name));
                }

                //remove links from groups
                var groups = await context.BackupGroupStoragePools.Where(bgsp => bgsp.StoragePoolId == id).Join(context.BackupGroup, bgsp => bgsp.BackupGroupId, collection => collection.Id, (bgsp, collection) => collection).ToListAsync();
                if (groups.Count > 0)
                {
                    var activeGroups = groups.Count(c => !c.Deleted);

                    // Any live linked group blocks the delete, and the message reports how many,
                    // with the count formatted by QuantStr.
                    if (activeGroups > 0)
                    {
                        return BadRequest("Storage pool '{0}' is still assigned to {1}".FormatWith(pool.Name, activeGroups.QuantStr("collection")));
                    }

                    // Links to deleted groups are only marked for removal in the context here.
                    // They are written by the same SaveChangesAsync that removes the pool, so a
                    // rejection further down discards them.
                    if (groups.Count > activeGroups)
                    {
                        context.BackupGroupStoragePools.RemoveRange(context.BackupGroupStoragePools.Where(bgsp => bgsp.StoragePoolId == id).Join(context.BackupGroup, bgsp => bgsp.BackupGroupId, collection => collection.Id, (bgsp, collection) => new { bgsp, collection }).Where(h => h.collection.Deleted).Select(h => h.bgsp));
                    }
                }

                //check for no group is having this pool for new accounts
                var groupCount = context.BackupGroup.Count(g => g.Deleted == false && g.StoragePoolId == id);
                // Apart from the link table, a live group whose own StoragePoolId names this pool
                // also blocks deletion, because that pool is where the group places new accounts.
                if (groupCount > 0)
                {
                    return BadRequest("Storage pool '{0}' is still assigned as location for new accounts to {1}".FormatWith(pool.Name,groupCount.QuantStr(Properties.Resources.group)));
                }

                //Remove the pool
                context.StoragePool.Remove(pool);

                // One save writes the link removals and the pool removal together inside the open
                // transaction, which is then committed.
                await context.SaveChangesAsync();

                context.Database.CurrentTransaction.Commit();
                pool = null;
            }

            return Ok();
        }

        /// <summary>
        /// Returns a collection that belongs to a pool
        /// </summary>
        /// <param name="id">id of pool</param>
        /// <param name="children">the type of children collection we want to get; i.e. groups, servers, etc.</param>
        /// <returns></returns>
        /// <response code="200">Pool Returned</response>
        /// <response code="400">Bad Request</response>
        [Authorize(Roles = "admin,storageadmin")]
        [ProducesResponseType(typeof(List<AccountServer.DataTransferObjects.dtoChildren>), 200)]
        [HttpGet("{id}/{children}")]
        public IQueryable<dtoChildren> GetStoragePoolsChildren(int id, string children)
        {
            // The id is projected to int? so that a missing pool gives null rather than 0, and the
            // request ends with 404 before the child type is examined.
            if (StoragePools
                .Where(pool => pool.Id == id)
                .Select(pool => (int?)pool.Id).SingleOrDefault() == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // children is compared exactly and case-sensitively, so a value such as "Groups" falls
            // through to the 400 branch.
            switch (children)
            {
                case "groups":
                    // Groups are read from BackupGroupInfo, excluding deleted ones, and the group
                    // path serves as the display name.
                    return context.BackupGroupInfo
                        .Where(g => g.StoragePoolId == id && g.Deleted == false)
                        .Select(g => new dtoChildren
                        {
                            Id = g.Id.ToString(),
                            Name = g.GroupPath
                        }
                    );
                // Name joins IP and Port with a colon, and Id is converted to a string to fit
                // dtoChildren; deleted servers are excluded.
                case "servers":
                    //Currently only gets appliances as they are located in pools too
                    return BackupServers
                        .Where(g => g.StoragePoolId == id && g.Deleted == false && g.ServerTypeId == 2)
                        .Select(g => new dtoChildren
                        {
                            Id = g.Id.ToString(),
                            Name = g.IP + ":" + g.Port
                        }
                    );
                default:
                    // Any children value other than "groups" or "servers" gives 400.
                    throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
        }

    }
}
