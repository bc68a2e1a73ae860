using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Storage
{
    /// <summary>
    /// Role checks sit on each action rather than the class, because reads accept groupadmin and
    /// storageadmin while writes accept only admin.
    /// </summary>
    [Route("api/storage/[controller]")]
    public class RegionsController : ASBaseDbApiController
    {
        private readonly StoragePlatformEntities context;

        /// <summary>
        ///     Initializes a new instance of the <see cref="Api.Storage.RegionsController" /> class.
        /// </summary>
        public RegionsController(IDbAccess dbAccess, StoragePlatformEntities dbContext) : base(dbAccess) {
            context = dbContext;
        }

        /// <summary>A list of all of the <see cref="Regions" />.</summary>
        /// <remarks>Requires the admin, groupadmin or storageadmin role.</remarks>
        /// <response code="200">Successfully retrieved the list of regions.</response>
        [HttpGet]
        [Authorize(Roles = "admin,groupadmin,storageadmin")]
        [ProducesResponseType(typeof(List<dtoRegion>), 200)]
        public IQueryable<dtoRegion> GetRegions() {
            // The query is returned unexecuted, so it runs when the response is serialized and any
            // filter the caller's pipeline adds is applied in the database.
            return from region in Regions
                   select new dtoRegion
                   {
                       Id = region.Id,
                       Name = region.Name,
                       DNS = region.DNS,
                   };
        }

        /// <summary>
        ///     Gets a <see cref="Regions"/> by the id.
        /// </summary>
        /// <remarks>Requires the admin, groupadmin or storageadmin role.</remarks>
        /// <response code="200">Successfully retrieved the <see cref="Regions"/>.</response>
        /// <response code="404">The <see cref="Regions"/> could not be found.</response>
        [HttpGet("{id}")]
        [Authorize(Roles = "admin,groupadmin,storageadmin")]
        [ProducesResponseType(typeof(dtoRegion), 200)]
        public async Task<IActionResult> GetRegion(int id) {
            // The projection runs before the id filter, so the filter compares the projected Id; a
            // duplicate id would make SingleOrDefaultAsync throw instead of picking one.
            var reg = await Regions.Select(region => new dtoRegion
                                    {
                                        Id = region.Id,
                                        Name = region.Name,
                                        DNS = region.DNS,
                                    })
                            .SingleOrDefaultAsync(b => b.Id == id);
            
            if (reg == null) {
                return NotFound();
            }

            return Ok(reg);
        }

        /// <summary>
        ///     Adds a <see cref="Regions" />.
        /// </summary>
        /// <remarks>
        ///     If successful, a <see cref="StatusCodes.Status201Created">201 Created</see> statusCodeResult will be returned.
        ///     Requires the admin role.
        /// </remarks>
        /// <response code="201">Successfully created the region.</response>
        /// <response code="400">The request was invalid or there was an issue with one of the fields provided.</response>
        [HttpPost]
        [Authorize(Roles = "admin")]
        public async Task<IActionResult> Post([FromBody] dtoRegion dtoRegion) {
            if (!ModelState.IsValid) {
                return BadRequest(ModelState);
            }            

            // Name uniqueness is checked here and not under a lock, so two concurrent posts with
            // the same name can both pass this check.
            if (await Regions.AnyAsync(b => b.Name == dtoRegion.Name)) {
                return BadRequest(GetModelStateError("Name", "Region already exists with that name"));
            }
            
            var dbRegion = new Regions {
                Name = dtoRegion.Name,
                DNS = dtoRegion.DNS,
            };

            context.Region.Add(dbRegion);
            await context.SaveChangesAsync();

            // The generated key is only known after SaveChangesAsync, so the Id is copied back
            // before the body is returned.
            dtoRegion.Id = dbRegion.Id;
            Logger.Info("Region '{0}' has been added".FormatWith(dbRegion.Name));
            
            // The Location header points at GetRegion with the new id, so that action's name and
            // route must stay in step with this call.
            return new CreatedAtActionResult("GetRegion", "Regions", new { id = dbRegion.Id }, dtoRegion);
        }

        /// <summary>
        ///     Updates a <see cref="Regions"/>.
        /// </summary>
        /// <remarks>
        ///     If successful, a <see cref="StatusCodes.Status204NoContent">204 No Content</see> statusCodeResult will be returned.
        ///     Requires the admin role.
        /// </remarks>
        /// <response code="204">The update was successful.</response>
        /// <response code="400">The request was invalid or there was an issue with one of the fields provided.</response>
        /// <response code="404">No <see cref="Regions"/> exists by that ID.</response>
        [HttpPut("{id}")]
        [Authorize(Roles = "admin")]
        public async Task<IActionResult> Put(int id, [FromBody] dtoRegion dtoRegion) {
            if (!ModelState.IsValid) {
                return BadRequest(ModelState);
            }
            
            var dbRegion = await context.Region.FindAsync(id);
            if (dbRegion == null) {
                return NotFound();
            }
            
            // Null means leave unchanged, so a partial body updates only the fields it carries; an
            // empty or whitespace-only value is rejected instead.
            if (dtoRegion.Name != null) { 
                if (dtoRegion.Name.Trim() == string.Empty) {
                    return BadRequest(GetModelStateError("Name", "Region name may not be empty"));
                }
                
                // As in Post, a rename is checked against the names of the other regions.
                if (await Regions.AnyAsync(b => b.Name == dtoRegion.Name && b.Id != id)) {
                    return BadRequest(GetModelStateError("Name", "Region already exists with that name"));
                }

                dbRegion.Name = dtoRegion.Name;
            }
            
            if (dtoRegion.DNS != null) { 
                if (dtoRegion.DNS.Trim() == string.Empty) {
                    return BadRequest(GetModelStateError("DNS", "DNS name may not be empty"));
                }
                
                dbRegion.DNS = dtoRegion.DNS;
            }

            // If neither field was supplied, nothing is marked modified and the save writes
            // nothing, yet 204 is still returned.
            await context.SaveChangesAsync();

            Logger.Info("Region {0} has been updated".FormatWith(dbRegion.Name));
            return StatusCode(System.Net.HttpStatusCode.NoContent);
        }
    }
}
