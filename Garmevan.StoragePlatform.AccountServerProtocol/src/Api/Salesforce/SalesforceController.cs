using System;
using System.Linq;
using System.Web.Http;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Data.SqlClient;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Salesforce
{
    /// <summary>
    /// Group admins reach these actions as well, so each one filters groups and accounts through
    /// the caller's context instead of trusting the ids it is sent.
    /// </summary>
    [Authorize(Roles = "admin,groupadmin")]
    [Route("api/salesforce")]
    public class SalesforceController : ASBaseDbApiController
    {
        public SalesforceController(IDbAccess dbAccess): base(dbAccess) {
        }

        /// <summary>
        ///     Create a Salesforce environment in a group.
        /// </summary>
        /// <remarks>
        ///     If successful, will return a 201 Created along with a link to the new resource.
        /// </remarks>
        /// <response code="201">Successfully created the Salesforce environment.</response>
        /// <response code="400">The environment could not be created, likely because the group Id does not exist.</response>
        [HttpPost("Environments")]
        public IActionResult CreateEnvironment([FromBody] dtoSalesforceEnvironmentCreate environment) {
            // Looking the group up among the caller's own groups means a group that exists but
            // belongs to someone else is rejected the same way as a missing one.
            var group = DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == environment.BackupGroupId);
            if (group == null) {
                return BadRequest("Group ID must match an existing group");
            }

            var salesforceEnvironment = new SalesforceEnvironment {
                BackupGroupId = environment.BackupGroupId,
                OrganizationId = environment.OrganizationId,
                EnvironmentType = (int)environment.EnvironmentType,
                Deleted = false
            };
            // Save assigns the generated Id, which the Location URL and the response body below
            // both rely on.
            salesforceEnvironment.Save();

            // The link is built from the request Host header and always uses https, whatever
            // scheme the request came in on.
            return Created("https://{0}/api/salesforce/Environments/{1}".FormatWith(Request.Headers.Host, salesforceEnvironment.Id), salesforceEnvironment.Id);
        }

        /// <summary>
        ///     Gets the basic Salesforce environment data.
        /// </summary>
        /// <response code="200">Successfully retrieved the <see cref="dtoSalesforceEnvironmentGet"/>.</response>
        /// <response code="404">The Salesforce environment does not exist, or could not be accessed with the current account.</response>
        [HttpGet("Environments/{Id}")]
        public IActionResult GetEnvironment([FromRoute(Name ="Id")] int id) {
            // A deleted environment is still found here and returned with Deleted set to true, not
            // reported as 404.
            var environment = new SalesforceEnvironmentCollection().Where(
                                SalesforceEnvironment.Columns.Id, SubSonic.Comparison.Equals, id).Load().SingleOrDefault();
            if (environment == null) {
                return NotFound();
            }
            
            // Environments in groups the caller cannot see answer 404, the same as missing ones,
            // so their existence is not revealed.
            var group = DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == environment.BackupGroupId);
            if (group == null) {
                return NotFound();
            }

            return Ok(new dtoSalesforceEnvironmentGet {
                Id = environment.Id,
                OrganizationId = environment.OrganizationId,
                EnvironmentType = (Garmevan.StoragePlatform.AccountServer.Enums.SalesforceEnvironmentType)environment.EnvironmentType,
                Deleted = environment.Deleted,
            });
        }

        /// <summary>
        ///     Deletes an existing Salesforce environment. 
        /// </summary>
        /// <response code="200">Successfully deleted the Salesforce environment.</response>
        /// <response code="404">The Salesforce environment does not exist, or could not be deleted with the current account.</response>
        [HttpDelete("Environments/{Id}")]
        public IActionResult DeleteEnvironment([FromRoute(Name ="Id")] int id) {
            var environment = new SalesforceEnvironmentCollection()
                                .Where(SalesforceEnvironment.Columns.Id, SubSonic.Comparison.Equals, id)
                                .Load()
                                .SingleOrDefault();
            if (environment == null) {
                return NotFound();
            }
            
            var group = DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == environment.BackupGroupId);
            if (group == null) {
                return NotFound();
            }

            // Deletion is soft: the row stays and only the flag changes, so a repeated delete
            // succeeds again with 200.
            environment.Deleted = true;
            environment.Save();

            return Ok();
        }

        /// <summary>
        ///     Records a backup of a Salesforce environment.
        /// </summary>
        /// <response code="200">Successfully created the Salesforce backup trace.</response>
        /// <response code="400">The backup trace could not be created, likely because provided fields are invalid.</response>
        [HttpPost("Backups")]
        public IActionResult CreateEnvironmentBackup([FromBody] dtoSalesforceEnvironmentBackupCreate backup) {
            // The account GUID is matched by its string form, so the stored Guid must use the same
            // text format that Guid.ToString produces.
            var backupAccount = DbAccess.BackupAccount.GetAccountsForUser(GetCallContext()).SingleOrDefault(b => b.Guid == backup.BackupAccountGuid.ToString());
            if (backupAccount == null) {
                return BadRequest("Account ID must match an existing account");
            }

            var group = DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == backupAccount.BackupGroupId);
            if (group == null) { 
                return BadRequest("Group ID must match an existing group");
            }

            // SingleOrDefault assumes at most one live environment per group; a second non-deleted
            // row for the group makes this throw instead of returning 400.
            var environment = new SalesforceEnvironmentCollection()
                                .Where(SalesforceEnvironment.Columns.BackupGroupId, SubSonic.Comparison.Equals, group.Id)
                                .Load()
                                .SingleOrDefault(e => e.Deleted != true);
            if (environment == null) { 
                return BadRequest("Environment does not exist");
            }

            try {
                var sfEnvironmentBackupTrace = new SalesforceEnvironmentBackupTrace {
                    LogDateTime = DateTime.UtcNow,
                    EnvironmentId = environment.Id,
                    BackupAccountId = backupAccount.Id,
                    BackupDate = backup.BackupDate,
                    SelectedObjectCount = backup.SelectedObjectCount,
                    ProtectedObjectCount = backup.ProtectedObjectCount,
                    UserCount = backup.UserCount,
                    Status = backup.Status,
                    StatusMessage = backup.StatusMessage,
                    Duration = backup.Duration
                };
                sfEnvironmentBackupTrace.Save();
            } catch (SqlException e) {
                // A duplicate-key error means this run was already recorded, so a resent report is
                // answered 200 and the call stays idempotent. The test relies on the message text
                // from SQL Server.
                if (e.Message.StartsWith("Cannot insert duplicate key")) {
                    return Ok();
                } else {
                    throw;
                }
            }

            return Ok();
        }
        
        /// <summary>
        ///     Records a restore of a Salesforce environment.
        /// </summary>
        /// <response code="200">Successfully created the Salesforce restore trace.</response>
        /// <response code="400">The restore trace could not be created, likely because provided fields are invalid.</response>
        [HttpPost("Restores")]
        public IActionResult CreateEnvironmentRestore([FromBody] dtoSalesforceEnvironmentRestoreCreate restore) {
            var backupAccount = DbAccess.BackupAccount.GetAccountsForUser(GetCallContext()).SingleOrDefault(b => b.Guid == restore.BackupAccountGuid.ToString());
            if (backupAccount == null) {
                return BadRequest("Account ID must match an existing account");
            }

            var group = DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == backupAccount.BackupGroupId);
            if (group == null) { 
                return BadRequest("Group ID must match an existing group");
            }

            // As with backups, a group holding more than one non-deleted environment row makes
            // this lookup throw.
            var environment = new SalesforceEnvironmentCollection()
                                .Where(SalesforceEnvironment.Columns.BackupGroupId, SubSonic.Comparison.Equals, group.Id)
                                .Load()
                                .SingleOrDefault(e => e.Deleted != true);
            if (environment == null) {
                return BadRequest("Environment does not exist");
            }
            
            try {
                var sfEnvironmentRestoreTrace = new SalesforceEnvironmentRestoreTrace {
                    LogDateTime = DateTime.UtcNow,
                    EnvironmentId = environment.Id,
                    BackupAccountId = backupAccount.Id,
                    RestoreDate = restore.RestoreDate,
                    BackupDate = restore.BackupDate,
                    Status = restore.Status,
                    StatusMessage = restore.StatusMessage,
                    Duration = restore.Duration
                };
                sfEnvironmentRestoreTrace.Save();
            } catch (SqlException e) {
                // A restore already recorded under the same key is accepted silently, so clients
                // can retry without getting an error.
                if (e.Message.StartsWith("Cannot insert duplicate key")) {
                    return Ok();
                } else {
                    throw;
                }
            }

            return Ok();
        }
    }
}
