using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Authorization.AccessControl;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Access
{
    /// <summary>
    /// A public API controller that handles the key/value store of the current user.
    /// </summary>
    [Authorize]
    [Route("api/access/user/[controller]")]
    public class StoreController : ASBaseDbApiController
    {
        #region Constructor

        private readonly StoragePlatformEntities context;

        /// <summary>
        /// Create a new instance of this class.
        /// </summary>
        /// <param name="dbAccess">The object that provides database access.</param>
        /// <param name="dbContext">The database context.</param>
        public StoreController(
            IDbAccess dbAccess,
            StoragePlatformEntities dbContext)
            : base(dbAccess)
        {
            context = dbContext;
        }

        #endregion

        #region GET

        /// <summary>
        /// Returns a list of store values for the current user
        /// </summary>
        [ProducesResponseType(typeof(List<dtoKeyValue>), StatusCodes.Status200OK)]
        [HttpGet]
        [RightBasedAccessControl(Right = "service.getuserstore")]
        public IQueryable<dtoKeyValue> GetStore()
        {
            return UserStores.Select(s => new dtoKeyValue { Key = s.Name, Value = s.Value });
        }

        /// <summary>
        /// Returns a particular store value
        /// </summary>
        /// <returns></returns>
        [ProducesResponseType(typeof(List<dtoKeyValue>), StatusCodes.Status200OK)]
        [HttpGet("{key}")]
        [RightBasedAccessControl(Right = "service.getuserstore")]
        public async Task<IActionResult> GetStore(string key)
        {
            AccessUserStore setting = await UserStores.Where(w => w.Name == key).SingleOrDefaultAsync();

            return (setting is null) ? NotFound() : Ok(setting);
        }

        #endregion

        #region POST
        /// <summary>
        /// Posts to the user store. Sets or creates a value for the key if there was one already there.
        /// </summary>
        /// <param name="key">The name of the value</param>
        /// <param name="value">The value to be saved</param>
        /// <returns></returns>
        [HttpPost("{key}")]
        [RightBasedAccessControl(Right = "service.adduserstore")]
        public async Task<IActionResult> PostStore(string key, [FromBody]string value)
        {
            CallContext context = GetCallContext();

            // The client should have authenticated us and we should have a valid user ID.
            if (context?.UserId.HasValue != true)
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            AccessUserStore setting = await UserStores.Where(w => w.Name == key).SingleOrDefaultAsync();

            if (setting is null)
            {
                setting = new AccessUserStore
                {
                    AccessUserId = context.UserId.Value,
                    Name = key,
                    Value = value
                };

                this.context.AccessUserStore.Add(setting);
            }
            else
            {
                setting.Value = value;
            }

            await this.context.SaveChangesAsync();

            Logger.Debug("'" + key + "' added to AccessUserStore for user '" + context.UserName + "'");

            return this.StatusCode(HttpStatusCode.Created);
        }

        #endregion

        #region PATCH
        /// <summary>
        /// Updates a setting for the user specified in the token.
        /// </summary>
        /// <param name="key">The name of the value</param>
        /// <param name="value">The value to be saved</param>
        /// <returns></returns>
        [HttpPatch("{key}")]
        [RightBasedAccessControl(Right = "service.edituserstore")]
        public async Task<IActionResult> PatchStore(string key, [FromBody]string value)
        {
            CallContext context = GetCallContext();

            // The client should have authenticated us and we should have a valid user ID.
            if (context?.UserId.HasValue != true)
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            AccessUserStore setting = await UserStores.Where(w => w.Name == key).SingleOrDefaultAsync();

            if (setting is null)
            {
                return NotFound();
            }

            setting.Value = value;

            Logger.Debug("'" + key + "' updated in AccessUserStore for user '" + context.UserName + "'");

            await this.context.SaveChangesAsync();

            return this.StatusCode(HttpStatusCode.NoContent);
        }

        #endregion

        #region DELETE

        /// <summary>
        /// Deletes a store value
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        [HttpDelete("{key}")]
        [RightBasedAccessControl(Right = "service.removeuserstore")]
        public async Task<IActionResult> DeleteStore(string key)
        {
            CallContext context = GetCallContext();

            // The client should have authenticated us and we should have a valid user ID.
            if (context?.UserId.HasValue != true)
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }

            AccessUserStore setting = await UserStores.SingleOrDefaultAsync(w => w.Name == key);

            if (setting is null)
            {
                return NotFound();
            }

            this.context.AccessUserStore.Remove(setting);

            Logger.Debug("'" + key + "' deleted from AccessUserStore for user '" + context.UserName + "'");

            await this.context.SaveChangesAsync();

            return Ok();
        }

        #endregion
    }
}
