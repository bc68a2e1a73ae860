/*
 * Exposes endpoints to list, create and delete assignments of an access role to a user within a
 * backup group. Listing projects the base class's UserRoles query into DTOs, narrows it with
 * optional filters and returns it without running it. Create and delete share a guard: group and
 * storage admins must have a backup group of their own and may only act on that group or on one
 * linked to them through BackupGroupByAdminUser, while callers that are neither skip the check.
 * Changes go through the injected context, are saved at once and are then logged with the caller's
 * user name.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.Properties;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Access
{
    /// <summary>
    ///     AccessUserRoles controller that handles /api/access/userroles requests.
    /// </summary>
    [Route("api/access/[controller]")]
    public class UserRolesController : ASBaseDbApiController
    {
        /// <summary>
        /// Entity context used for the existence checks and for adding, removing and saving role
        /// assignments.
        /// </summary>
        private readonly StoragePlatformEntities context;

        public UserRolesController(IDbAccess dbAccess, StoragePlatformEntities dbContext) : base(dbAccess)
        {
            context = dbContext;
        }

        /// <summary>
        ///     Gets the list of AccessUserRoles.
        /// </summary>
        /// <returns>List of AccessUserRoles objects.</returns>
        [HttpGet]
        [Authorize]
        [ProducesResponseType(typeof(List<dtoAccessUserRoleGet>), (int) HttpStatusCode.OK)]
        public IQueryable<dtoAccessUserRoleGet> GetUserRoles([FromQuery] int? id, [FromQuery] int? backupGroupId, 
            [FromQuery] int? accessUserId, [FromQuery] int? accessRoleId)
        {
            // A null parameter turns its Where into a no-op, so the filters combine freely; for
            // example, accessUserId=7 alone returns that user's assignments in every backup group.
            var sql = UserRoles
                .Select(s => new dtoAccessUserRoleGet
                {
                    Id = s.Id,
                    BackupGroupId = s.BackupGroupId,
                    AccessUserId = s.AccessUserId,
                    AccessRoleId = s.AccessRoleId
                })
                .Where(w => !id.HasValue || w.Id == id.Value)
                .Where(w => !backupGroupId.HasValue || w.BackupGroupId == backupGroupId.Value)
                .Where(w => !accessUserId.HasValue || w.AccessUserId == accessUserId.Value)
                .Where(w => !accessRoleId.HasValue || w.AccessRoleId == accessRoleId.Value);

            // The query is returned unexecuted, so it runs only when the result is enumerated for
            // the response.
            return sql;
        }

        /// <summary>
        ///     Creates a new access user role.
        /// </summary>
        /// <param name="accessUserRoleCreate">Create class holding the required fields for the new access user role.</param>
        /// <returns>The <see cref="dtoAccessUserRoleGet">model</see> of the created user role.</returns>
        [HttpPost]
        [Authorize(Roles = "admin,groupadmin,storageadmin")]
        [ProducesResponseType(typeof(dtoAccessUserRoleGet), (int) HttpStatusCode.Created)]
        public async Task<IActionResult> PostUserRole([FromBody] dtoAccessUserRoleCreate accessUserRoleCreate)
        {
            // A malformed body is rejected before any caller context or database access is needed.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Without a call context the caller's admin type and group are unknown, so the request
            // stops with 401.
            var callContext = GetCallContext();
            if (callContext == null)
                return Unauthorized();

            // The group's existence is checked before permissions, so an unknown group ID yields
            // 400 rather than 403.
            if (!await context.BackupGroup.AnyAsync(a => a.Id == accessUserRoleCreate.BackupGroupId))
            {
                return BadRequest(GetModelStateError(nameof(accessUserRoleCreate.BackupGroupId),
                    $"Backup group not found with ID {accessUserRoleCreate.BackupGroupId}"));
            }

            // Only group and storage admins are limited to particular groups.
            if (callContext.GroupAdmin || callContext.StorageAdmin)
            {
                if (!callContext.AdminBackupGroup.HasValue)
                {
                    // Such an admin has no group to be limited to, so the request is ended by an
                    // exception instead of a result.
                    throw new Exception(Resources.The_authenticated__0__does_not_have_a_Backup_Group_assigned
                        .FormatWith(callContext.TypeOfUser()));
                }

                // For example, an admin whose own group is 3 may create in group 5 only if
                // BackupGroupByAdminUser has a row pairing their user name with ID 5.
                if (accessUserRoleCreate.BackupGroupId != callContext.AdminBackupGroup.Value)
                {
                    // Admin might be indirectly linked to a backup group when the group admin have cross group permission
                    if (!await context.BackupGroupByAdminUser.AnyAsync(aubg =>
                        aubg.AccessUser == callContext.UserName && aubg.Id == accessUserRoleCreate.BackupGroupId))
                    {
                        throw new HttpException(403,
                            $"Access denied for group with ID {accessUserRoleCreate.BackupGroupId}");
                    }
                }
            }

            // User and role are checked after permissions, so a caller denied for the group learns
            // nothing about other IDs.
            if (!await context.AccessUser.AnyAsync(a => a.Id == accessUserRoleCreate.AccessUserId))
            {
                return BadRequest(GetModelStateError(nameof(accessUserRoleCreate.AccessUserId),
                    $"User not found with ID {accessUserRoleCreate.AccessUserId}"));
            }

            if (!await context.AccessRoles.AnyAsync(a => a.Id == accessUserRoleCreate.AccessRoleId))
            {
                return BadRequest(GetModelStateError(nameof(accessUserRoleCreate.AccessRoleId),
                    $"Role not found with ID {accessUserRoleCreate.AccessRoleId}"));
            }

            // The match ignores the role, so a user can hold only one role per backup group; user
            // 7 with role 2 in group 5 blocks adding role 4 to group 5.
            if (await context.AccessUserRoles.AnyAsync(a =>
                a.BackupGroupId == accessUserRoleCreate.BackupGroupId && a.AccessUserId == accessUserRoleCreate.AccessUserId))
            {
                return BadRequest(GetModelStateError(nameof(accessUserRoleCreate.BackupGroupId),
                    $"A role assignment already exists for backupGroupId {accessUserRoleCreate.BackupGroupId} and accessUserId {accessUserRoleCreate.AccessUserId}"));
            }

            var dbUserRole = new AccessUserRoles
            {
                BackupGroupId = accessUserRoleCreate.BackupGroupId,
                AccessUserId = accessUserRoleCreate.AccessUserId,
                AccessRoleId = accessUserRoleCreate.AccessRoleId
            };

            context.AccessUserRoles.Add(dbUserRole);
            // The Id copied below is read after saving, which is when Entity Framework fills in a
            // store-generated key.
            await context.SaveChangesAsync();

            var createdUserRole = new dtoAccessUserRoleGet
            {
                Id = dbUserRole.Id,
                BackupGroupId = dbUserRole.BackupGroupId,
                AccessUserId = dbUserRole.AccessUserId,
                AccessRoleId = dbUserRole.AccessRoleId
            };

            // Logging happens only after a successful save.
            Logger.Info("New AccessUserRole '{0}' has been added by '{1}'".FormatWith(dbUserRole.Id, callContext.UserName));

            // Returns 201 with a location that points at GetUserRoles filtered by the new ID.
            return new CreatedAtActionResult(nameof(GetUserRoles), "UserRoles", new {id = dbUserRole.Id}, createdUserRole);
        }

        /// <summary>
        ///     Deletes a user role.
        /// </summary>
        /// <param name="id">The ID of the user role to delete.</param>
        /// <returns>OkResult.</returns>
        // DELETE api/access/UserRoles/5
        [HttpDelete("{id}")]
        [Authorize(Roles = "admin,groupadmin,storageadmin")]
        public async Task<IActionResult> DeleteUserRole(int id)
        {
            // The assignment is loaded first, so an unknown ID returns 404 before the caller's
            // context is examined.
            var userRole = await UserRoles.Where(w => w.Id == id).SingleOrDefaultAsync();

            if (userRole == null)
                return NotFound();

            var callContext = GetCallContext();
            if (callContext == null)
                return Unauthorized();

            if (callContext.GroupAdmin || callContext.StorageAdmin)
            {
                if (!callContext.AdminBackupGroup.HasValue)
                {
                    throw new Exception(Resources.The_authenticated__0__does_not_have_a_Backup_Group_assigned
                        .FormatWith(callContext.TypeOfUser()));
                }

                // Permission is judged by the group stored on the assignment, as no group is given
                // in the request.
                var backupGroupId = userRole.BackupGroupId;
                if (backupGroupId != callContext.AdminBackupGroup.Value)
                {
                    // Admin might be indirectly linked to a backup group when the group admin have cross group permission
                    if (!await context.BackupGroupByAdminUser.AnyAsync(aubg =>
                        aubg.AccessUser == callContext.UserName && aubg.Id == backupGroupId))
                    {
                        throw new HttpException(403,
                            $"Access denied for group with ID {backupGroupId}");
                    }
                }
            }

            // The entity is only marked for removal here and is deleted when the changes are
            // saved.
            context.AccessUserRoles.Remove(userRole);

            await context.SaveChangesAsync();

            // The ID is still available in memory after the row is gone, so the log can name it.
            Logger.Info("AccessUserRole '{0}' deleted by '{1}'.".FormatWith(userRole.Id, callContext.UserName));
            return Ok();
        }
    }
}
