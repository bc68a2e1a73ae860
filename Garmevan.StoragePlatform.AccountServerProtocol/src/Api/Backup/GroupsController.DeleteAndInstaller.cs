/*
 * Handles deleting a backup group or collection, listing a group's allocated plugin licences, and
 * redirecting to an installer download for a backup group, using the controller's shared database
 * context. Deletion does not remove data here. It checks the group type and whether the group
 * still holds live children, then queues a RemoveGroup task and answers 202 Accepted with a link
 * for polling that task. The licence query reads allocation rows with raw SQL and maps them to
 * transfer objects. The installer endpoint answers with a 301 whose target carries the group path
 * and group key, and two name checks report failure by setting a ref result and returning false.
 */
namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
	using System;
	using System.Collections.Generic;
	using System.Data.Entity;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Threading.Tasks;
	using System.Web;
	using System.Web.Http;
	using Garmevan.StoragePlatform.AccountServer.DataAccess;
	using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
	using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
	using Garmevan.StoragePlatform.AccountServer.Models;
	using Garmevan.StoragePlatform.AccountServer.Properties;
	using Garmevan.StoragePlatform.AccountServer.Web.OData;
	using Garmevan.StoragePlatform.Common.DataTransferObjects;
	using Garmevan.StoragePlatform.Common.Enums;
	using Microsoft.AspNetCore.Mvc;
	using static Garmevan.StoragePlatform.AccountServer.DataAccess.PluginGroupAllocation;
	using Garmevan.StoragePlatform.AccountServer.Interfaces;
    using Renvinex.Authorization.AccessControl;
    using System.Data.Entity.Infrastructure;
    using Microsoft.AspNetCore.Authorization;

    public partial class GroupsController : ASBaseDbApiController
	{
        #region DELETE: api/Backup/Groups/5

        [HttpDelete]
		[RouteAttribute("api/backup/Groups/{groupId}")]
        [RightBasedAccessControl(Right = "group.RemoveGroup")]
        public async Task<IActionResult> DeleteGroup(string groupId, [FromQuery]bool? deleteAccounts)
		{
			// An unknown group id yields 404 before any task parameters are built.
			BackupGroups dbBackupGroup = await this.GetBackupGroupOrDefault(groupId);
			if (dbBackupGroup == null) { return this.NotFound(); }

            // Setup parameters to start Task
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "GroupId", string.Format("{0}", dbBackupGroup.Id) },
                { "DeleteAccounts", string.Format("{0}", deleteAccounts) },
                { "InitiatedBy", GetCallContext().UserName ?? "" },
                { "InitiatedByAddress", GetCallContext().RemoteAddressWithPort ?? "" }
            };

            // The group type decides the rule: the root collection can never be deleted, and a
            // collection or backup group that still has non-deleted children is refused unless
            // deleteAccounts is true. Any other type value has no case and goes straight on to
            // queueing.
            switch ((GroupType)dbBackupGroup.GroupType)
			{
				case GroupType.RootCollection:
					return this.BadRequest("The root Collection cannot be deleted.");
				case GroupType.Collection:
					// Null counts the same as false, so only an explicit deleteAccounts=true skips
					// the check; for example, a collection holding one non-deleted child group,
					// with deleteAccounts omitted, gets a 400.
					if (deleteAccounts == null || deleteAccounts == false)
					{
						if (_context.BackupGroup.Any(g => g.ParentId == dbBackupGroup.Id && !g.Deleted))
                        {
                            return this.BadRequest("The Collection is not empty. Please delete all Groups within the Collection first");
                        }
					}

                    // Only collections add this key to the task parameters, so the queued task can
                    // tell a collection from a backup group.
                    parameters.Add("IsCollection", "true");
                    break;
				case GroupType.BackupGroup:
					if (deleteAccounts == null || deleteAccounts == false)
					{
						if (_context.BackupAccount.Any(a => a.BackupGroupId == dbBackupGroup.Id && !a.Deleted))
                        {
                            return this.BadRequest("The Group is not empty. Please delete all Accounts within the Group first");
                        }
					}

                    break;
			}
            
            //set a record for job processing
            AccountServerTasks task = AccountServerTasks.RemoveGroup;
            // The returned job id is used both in the log line and as the id in the polling URL,
            // which is built from the route named Task.
            Guid jobId = ASTaskManager.QueueTask(task, parameters);
            Logger.Info($"Task {jobId} has been Queued");

            // Create the URL for polling by the agent
            string taskLocation = Url.Link("Task", new { id = jobId });

            // Create the structure needed for the response
            dtoTaskCreated taskResult = new dtoTaskCreated
			{
				TaskId = jobId.ToString(),
				Location = taskLocation
			};

            // Return the response

            return new AcceptedResult(taskLocation, taskResult);                  
        }
		#endregion

		#region Helper Methods
		/// <summary>
		/// On an invalid name, stores a 400 carrying GroupManager's message under the Name key and
		/// returns false; on a valid name, returns true and leaves result untouched.
		/// </summary>
		private bool ValidateName_InvalidCharacters(string name, ref IActionResult result)
		{
            string message;
            if (!GroupManager.IsGroupNameValid(name, out message, "group"))
            {
                result = this.BadRequest(GetModelStateError("Name", message));
                return false;
            }

            return true;
		}

        private bool ValidateName_ExistingName(string name, int? parentId, ref IActionResult result)
		{
            // With no parent there are no siblings to compare, so any name is accepted; duplicates
            // are checked only among groups that share parentId.
            if (parentId == null) { return true; }

            // The match needs both the same parent and an equal Name; a hit sets result to a 400
            // and returns false.
            bool groupExists = this.BackupGroups.Any(g => g.ParentId == parentId && g.Name == name);

			if (groupExists)
			{
				result = this.BadRequest(GetModelStateError("Name", "A Group/Collection with the name already exists"));
				return false;
			}

			return true;
		}
        #endregion

        #region GET: api/Backup/Groups/5/licences
        [ProducesResponseType(typeof(List<dtoBackupGroupLicences>), 200)]
        [HttpGet]
        [RouteAttribute("api/backup/Groups/{groupId}/licences")]
        [RightBasedAccessControl(Right = "group.GetPluginInformation")]
        public IQueryable<dtoBackupGroupLicences> GetBackupGroupLicences(string groupId)
        {

            BackupGroups existingGroup = LoadGroup(groupId);

            // The column name comes from the Columns constant while the group id is bound as @p0,
            // and rows with Allocated equal to zero are left out, so only licences actually
            // allocated to the group are listed.
            var query = _context.Database.SqlQuery<PluginGroupAllocation>($@"SELECT * FROM PluginGroupAllocation WHERE {Columns.GroupId} = @p0 AND Allocated <> 0", existingGroup.Id);

            // Used is nullable in the row and is reported as 0 when it has no value; AsQueryable
            // wraps the mapped results to fit the IQueryable return type.
            return query.Select(p => new dtoBackupGroupLicences
            {
                Id = p.PluginId.ToString(),
                Name = p.Description,
                ShortName = p.ShortName,
                LicenceNr = p.LicenceNr,
                IsFeature = p.IsFeature,
                Allocated = p.Allocated,
                Used = p.Used ?? 0
            }).AsQueryable();
        }

        #endregion

        #region API GET: api/Backup/Groups/{id}/installer
        /// <summary>
        /// GET api/backup/Groups/{id}/installer
        /// </summary>
        /// <param name="id">Id of the backup group</param>
        /// <returns></returns>
        [Authorize(Roles = "admin,groupadmin,storageadmin,readonlyadmin,readonlygroupadmin")]
        [HttpGet]
        [Route("api/backup/Groups/{id}/installer")]
        public IActionResult GetBackupGroupInstaller(string id)
        {
            BackupGroups backupGroup = LoadGroup(id);

            if (backupGroup == null)
            {
                return this.NotFound();
            }

            //We only return backup group key and install link for Backup group
            if ((GroupType)backupGroup.GroupType != GroupType.BackupGroup)
            {
                return this.BadRequest(Resources.Only_Backup_Groups_can_be_obtained_through_this_API);
            }

            // The path row shares the group's Id, and SingleOrDefault throws if more than one row
            // matches.
            BackupGroupPaths group = _context.BackupGroupPath.Where(g => g.Id == backupGroup.Id).SingleOrDefault();

            if (group == null)
            {
                return this.NotFound();
            }

            var response = new HttpResponseMessage(HttpStatusCode.MovedPermanently);
            // The target keeps only the scheme, host and port of the incoming request, then
            // appends the fixed MSI deploy path with the group path and the group key as query
            // values.
            response.Headers.Location = new Uri($"{Request.RequestUri.GetLeftPart(UriPartial.Authority)}/api/deploy/msi/ese/64?AccountGroupName={group.GroupPath}&AccountCreateKey={backupGroup.GroupKey}");

            // Only the path part is logged, so the query string holding the group key stays out of
            // the debug log.
            Logger.Debug($"Redirecting to {response.Headers.Location.GetLeftPart(UriPartial.Path)}");

            return new ResponseMessageResult(response);
        }

        #endregion
    }
}
