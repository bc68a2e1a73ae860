/*
 * Serves HTTP endpoints for backup groups: it reads groups as DTOs, reads, sets and deletes named
 * fields on a group, and lists, creates, moves and deletes the company records that link groups.
 * The lookup helpers take an id string that may be a GUID or an integer, and they try the GUID
 * form first. The load helpers fall back to a direct context query for a group admin whose own
 * admin group is the one asked for. Rights are checked by attributes, and some methods add
 * explicit `CanUserAccessGroup` and `AccessControlService` checks. Writes go through the shared
 * `_context` and are saved with `SaveChangesAsync`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Renvinex.Authorization.AccessControl;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using Microsoft.AspNetCore.Authorization;
using System.Collections.ObjectModel;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
    public partial class GroupsController : ASBaseDbApiController
    {
        /// <summary>
        /// Entity context used for direct writes to `BackupGroupField` and `BackupGroupCompany`.
        /// The load helpers also use it for a fallback query on `BackupGroup` that skips rows
        /// flagged `Deleted`.
        /// </summary>
        private readonly StoragePlatformEntities _context;

        /// <summary>
        /// The base class receives only `dbAccess`. Every other dependency is stored as it arrives,
        /// without null checks.
        /// </summary>
        public GroupsController(IDbAccess dbAccess, StoragePlatformEntities dbContext, IGroupManager groupManager, ILegacyMapper legacyMapper, ISignupTelemetry telemetry, IASTaskManager asTaskManager, IConcurrentAccountSettingsUpdater concurrentAccountSettingsUpdater, ICustomRightBasedAccessControlService accessControlService) : base(dbAccess)
        {
            _context = dbContext;
            GroupManager = groupManager;
            LegacyMapper = legacyMapper;
            Telemetry = telemetry;
            ASTaskManager = asTaskManager;
            ConcurrentAccountSettingsUpdater = concurrentAccountSettingsUpdater;
            AccessControlService = accessControlService;
        }

        private IGroupManager GroupManager { get; }

        private ILegacyMapper LegacyMapper { get; }

        private ISignupTelemetry Telemetry { get; }
        
        private IASTaskManager ASTaskManager { get; }

        private IConcurrentAccountSettingsUpdater ConcurrentAccountSettingsUpdater { get; }

        /// <summary>
        /// In this code it adds a per-group right check on top of the attribute check, for group
        /// ids known only at run time: the old company group in `PutGroupCompany`, and the stored
        /// record's group in `DeleteGroupCompany`.
        /// </summary>
        private ICustomRightBasedAccessControlService AccessControlService { get; }

        [ProducesResponseType(typeof(List<dtoBackupGroupGet>), 200)]
        [RightBasedAccessControl(Right = "service.GetGroups")]
        [HttpGet]
        [Route("api/backup/Groups")]
        public IQueryable<dtoBackupGroupGet> GetGroups()
        {
            // The result stays an `IQueryable`, so the whole projection, including the clamp and
            // the certificate tests, is turned into the database query. For example, a `MaxSize`
            // of -1 is reported as 0. `Cert` and `SearchCert` only tell whether a certificate is
            // stored and never expose it.
            var groups = BackupGroupsInfo.Select(backupGroups => new dtoBackupGroupGet
            {
                Id = backupGroups.Id,
                Name = backupGroups.Name,
                GroupType = (GroupType)backupGroups.GroupType,
                ParentId = backupGroups.ParentId,
                GroupLevel = backupGroups.GroupLevel,
                GroupPath = backupGroups.GroupPath,
                GroupKey = backupGroups.GroupKey,
                MaxSizeGB = backupGroups.MaxSize < 0 ? 0 : backupGroups.MaxSize,
                MaxUsers = backupGroups.MaxUsers,
                OverSpill = backupGroups.OverSpill,
                Disabled = backupGroups.Disabled,
                DisableDate = backupGroups.DisableDate,
                DefaultLimitMB = backupGroups.DefaultLimit,
                SisBehaviour = (Common.Enums.SisBehaviour?)backupGroups.SisBehaviour,
                BackupServerId = backupGroups.BackupServerId,
                StorageServerIp = backupGroups.StorageServerIp,
                StorageServerPort = backupGroups.StorageServerPort,
                StoragePoolId = backupGroups.StoragePoolId,
                StoragePool = backupGroups.StoragePool,
                SmallFileThreshold = backupGroups.SmallFileThreshold,
                NotifyType = (Common.Enums.NotifyType?)backupGroups.NotifyType,
                RollupWindowMin = backupGroups.RollupWindowMin,
                RollupWindowMax = backupGroups.RollupWindowMax,
                RollupMonthly = backupGroups.RollupMonthly,
                RollupCount = backupGroups.RollupCount,
                RollupCountOnMirror = backupGroups.RollupCountOnMirror,
                AccountManager = backupGroups.AccountManager,
                MirroringEnabled = backupGroups.MirroringEnabled,
                RestoreFromMirrorEnabled = backupGroups.RestoreFromMirrorEnabled,
                AutoUpdate = (Common.Enums.AutoUpdateMode?)backupGroups.AutoUpdate,
                HsmEnabled = backupGroups.HSMEnabled,
                BakReferEnabled = backupGroups.BakReferEnabled,
                CreatedOn = backupGroups.CreatedOn,
                ModifiedOn = backupGroups.ModifiedOn,
                ModifiedBy = backupGroups.ModifiedBy,
                NotificationEmails = backupGroups.NotificationEmails,
                NotificationEmailsSender = backupGroups.NotificationEmailsSender,
                NotifyMessage1 = backupGroups.NotifyMessage1,
                NotifyMessage2 = backupGroups.NotifyMessage2,
                NotifyMessage3 = backupGroups.NotifyMessage3,
                ExternalRef = backupGroups.ExternalRef,
                GroupGuid = backupGroups.GroupGuid,
                Cert = backupGroups.Cert != null,
                SearchCert = backupGroups.SearchCert != null,
                ClientMaxVersion = backupGroups.ClientMaxVersion,
                RetentionEnabled = backupGroups.RetentionEnabled,
                MirrorPriority = backupGroups.MirrorPriority,
            });

            // No query runs here. Execution is deferred until the caller enumerates the result,
            // for example when the response is serialized.
            return groups;
        }

        [ProducesResponseType(typeof(dtoBackupGroupGet), 200)]
        [RightBasedAccessControl(Right = "service.GetGroups")]
        [HttpGet]
        [Route("api/backup/Groups/{id}", Name = "GetBackupGroupRoute")]
        public async Task<IActionResult> GetGroup(string id)
        {
            // An id that is neither a GUID nor an integer makes the helper throw a 400 before any
            // query. A well-formed id with no matching row gives null, which becomes a 404.
            var group = await GetGroupOrDefault(id);
            if (group == null)
            {
                return NotFound();
            }

            // Builds the same mapping as `GetGroups`, but in memory on a single loaded row. It
            // also fills `CompanyGroupId`.
            var dtoGroup = new dtoBackupGroupGet
            {
                Id = group.Id,
                Name = group.Name,
                GroupType = (GroupType)group.GroupType,
                ParentId = group.ParentId,
                GroupLevel = @group.GroupLevel,
                GroupPath = @group.GroupPath,
                GroupKey = @group.GroupKey,
                MaxSizeGB = group.MaxSize < 0 ? 0 : group.MaxSize,
                MaxUsers = group.MaxUsers,
                OverSpill = group.OverSpill,
                Disabled = group.Disabled,
                DisableDate = group.DisableDate,
                DefaultLimitMB = group.DefaultLimit,
                SisBehaviour = (Common.Enums.SisBehaviour?)group.SisBehaviour,
                BackupServerId = group.BackupServerId,
                StorageServerIp = group.StorageServerIp,
                StorageServerPort = group.StorageServerPort,
                StoragePoolId = group.StoragePoolId,
                StoragePool = group.StoragePool,
                SmallFileThreshold = group.SmallFileThreshold,
                NotifyType = (Common.Enums.NotifyType?)group.NotifyType,
                RollupWindowMin = group.RollupWindowMin,
                RollupWindowMax = group.RollupWindowMax,
                RollupMonthly = group.RollupMonthly,
                RollupCount = group.RollupCount,
                RollupCountOnMirror = group.RollupCountOnMirror,
                AccountManager = group.AccountManager,
                MirroringEnabled = group.MirroringEnabled,
                RestoreFromMirrorEnabled = group.RestoreFromMirrorEnabled,
                AutoUpdate = (Common.Enums.AutoUpdateMode?)group.AutoUpdate,
                HsmEnabled = group.HSMEnabled,
                BakReferEnabled = group.BakReferEnabled,
                CreatedOn = group.CreatedOn,
                ModifiedOn = group.ModifiedOn,
                ModifiedBy = group.ModifiedBy,
                NotificationEmails = group.NotificationEmails,
                NotificationEmailsSender = group.NotificationEmailsSender,
                NotifyMessage1 = group.NotifyMessage1,
                NotifyMessage2 = group.NotifyMessage2,
                NotifyMessage3 = group.NotifyMessage3,
                ExternalRef = group.ExternalRef,
                GroupGuid = group.GroupGuid,
                Cert = group.Cert != null,
                SearchCert = group.SearchCert != null,
                ClientMaxVersion = group.ClientMaxVersion,
                RetentionEnabled = group.RetentionEnabled,
                MirrorPriority = group.MirrorPriority,
                CompanyGroupId = group.CompanyGroupId
            };
            return Ok(dtoGroup);
        }

        /// <summary>
        /// Reads from the `BackupGroupsInfo` view. A GUID string matches `GroupGuid`, and otherwise
        /// an integer string matches `Id`. For example, "42" fails the GUID parse and looks up Id
        /// 42, while "abc" fails both parses and throws a 400. `SingleOrDefaultAsync` throws if
        /// more than one row matches.
        /// </summary>
        private async Task<BackupGroupView> GetGroupOrDefault(string idOrGuid)
        {
            Guid guid;
            int id;
            if (Guid.TryParse(idOrGuid, out guid))
            {
                return await BackupGroupsInfo.SingleOrDefaultAsync(b => b.GroupGuid == guid);
            }

            if (Int32.TryParse(idOrGuid, out id))
            {
                return await BackupGroupsInfo.SingleOrDefaultAsync(b => b.Id == id);
            }

            throw new HttpException(400, "Id is not valid");
        }

        /// <summary>
        /// Parses the id the same way as `GetGroupOrDefault`, but queries the `BackupGroups` set,
        /// so callers get `BackupGroups` rows instead of `BackupGroupView` rows.
        /// </summary>
        private async Task<BackupGroups> GetBackupGroupOrDefault(string idOrGuid)
        {
            Guid guid;
            int id;
            if (Guid.TryParse(idOrGuid, out guid))
            {
                return await BackupGroups.SingleOrDefaultAsync(b => b.GroupGuid == guid);
            }

            if (Int32.TryParse(idOrGuid, out id))
            {
                return await BackupGroups.SingleOrDefaultAsync(b => b.Id == id);
            }

            throw new HttpException(400, "Id is not valid");
        }

        /// <summary>
        /// A synchronous variant that sends the parsed id to the GUID or integer loader. Unlike the
        /// `OrDefault` helpers, those loaders throw a 404 instead of returning null.
        /// </summary>
        private BackupGroups LoadGroup(string idOrGuid)
        {
            Guid groupGuid;
            if (Guid.TryParse(idOrGuid, out groupGuid))
            {
                return LoadGroupByGuid(groupGuid);
            }
            
            int groupId;
            if (Int32.TryParse(idOrGuid, out groupId))
            {
                return LoadGroupById(groupId);
            }

            throw new HttpException(400, "Id is not valid");

        }
        /// <summary>
        /// Looks in `BackupGroups` first. If nothing is found there, a group admin who has an admin
        /// group gets a second query on the raw context that ignores deleted rows. The result is
        /// kept only when it is that admin's own group.
        /// </summary>
        private BackupGroups LoadGroupByGuid(Guid id)
        {
            BackupGroups group = BackupGroups.Where(g => g.GroupGuid == id).SingleOrDefault();
            if (group == null)
            {
                //If user is a groupAdmin then get the baseline group for them
                CallContext context = GetCallContext();
                if (context.GroupAdmin)
                {
                    // Get the baseline group for this user
                    if (context.AdminBackupGroup != null)
                    {
                        group = _context.BackupGroup.Where(g => g.GroupGuid == id && g.Deleted == false).SingleOrDefault();
                        // When the fallback finds no row, `group?.Id` is null, which never equals
                        // the admin group value. So a missing row and another group's row both
                        // give a 404.
                        if (group?.Id != context.AdminBackupGroup)
                        {
                            throw new HttpResponseException(System.Net.HttpStatusCode.NotFound);
                        }
                    }
                }
                // Reached when the caller is not a group admin, or has no admin group, and the
                // first query found nothing.
                if (group == null)
                {
                    throw new HttpResponseException(System.Net.HttpStatusCode.NotFound);
                }
            }
            return @group;
        }

        /// <summary>
        /// Unlike the GUID path, this compares the requested id with `AdminBackupGroup` before
        /// querying. The fallback query therefore runs only for the admin's own group id, and every
        /// other id ends in a 404.
        /// </summary>
        private BackupGroups LoadGroupById(int id)
        {
            BackupGroups group = BackupGroups.Where(g => g.Id == id).SingleOrDefault();
            if (group == null)
            {
                //If user is a groupAdmin then get the baseline group for them
                CallContext context = GetCallContext();
                if (context.GroupAdmin)
                {
                    // Get the baseline group for this user
                    if (context.AdminBackupGroup != null)
                    {
                        if (context.AdminBackupGroup.Value == id)
                        {
                            group = _context.BackupGroup.Where(g => g.Id == id && g.Deleted == false).SingleOrDefault();
                        }
                    }
                }
                if (group == null)
                {
                    throw new HttpResponseException(System.Net.HttpStatusCode.NotFound);
                }
            }
            return @group;
        }

        /// <summary>
        /// Uses reflection to find the public properties of `T` that carry `[Required]`, and adds
        /// an error for each one not named in `changedPropertyNames`. The name match is
        /// case-sensitive. For example, if Name and GroupType are required and only "Name" changed,
        /// one error is added, for GroupType. The result stays null when nothing is missing, so
        /// callers must treat null as valid.
        /// </summary>
        private ModelStateDictionary ValidateRequiredFields<T>(string[] changedPropertyNames) where T : class
        {
            ModelStateDictionary modelState = null;

            foreach (PropertyInfo prop in typeof(T).GetProperties().Where(m => m.GetCustomAttribute(typeof(RequiredAttribute)) != null))
            {
                if (!changedPropertyNames.Contains(prop.Name))
                {
                    AddModelStateError(ref modelState, prop.Name, Formatting.FormatWith("The {0} field is required", prop.Name));
                }
            }

            return modelState;
        }

        [ProducesResponseType(typeof(List<dtoBackupGroupsField>), 200)]
        [RightBasedAccessControl(Right = "service.GetGroups")]
        [HttpGet]
        [Route("api/backup/Groups/{id}/GroupFields")]
        public IActionResult GetGroupFields(int id)
        {
            // The integer id is passed straight to `GetBackupGroupFieldsAsync`, and this method
            // does no group access check of its own beyond the attribute right.
            var groupFieldsQueryable = this.GetBackupGroupFieldsAsync(id);

            // Only the name, the value and the owning group id are copied to each DTO.
            var groupFields = groupFieldsQueryable.Select(backupGroupField =>
                new dtoBackupGroupsField
                {
                    FieldName = backupGroupField.FieldName,
                    FieldValue = backupGroupField.FieldValue,
                    BackupGroupId = backupGroupField.BackupGroupId
                });
            return Ok(groupFields);
        }

        /// <summary>
        /// Restricted by role to admin, groupadmin and storageadmin. The target group comes from
        /// the request body, not the route.
        /// </summary>
        [Authorize(Roles = "admin,groupadmin,storageadmin")]
        [HttpPut]
        [Route("api/backup/Groups/GroupFields")]
        public IActionResult PutGroupFields([FromBody] BackupGroupFields update)
        {
            //Check Permissions
            if (!CanUserAccessGroup(update.BackupGroupId))
            {
                // The access check runs before any write, so a caller without access to the group
                // changes nothing and gets a 401.
                return StatusCode(System.Net.HttpStatusCode.Unauthorized);
            }
            // This single call both creates a missing field and updates an existing one.
            UpdateOrCreateBackupGroupField(update.BackupGroupId, update.FieldName, update.FieldValue, false); 
            return StatusCode(System.Net.HttpStatusCode.OK);
        }

        [Authorize(Roles = "admin,groupadmin,storageadmin")]
        [HttpDelete]
        [Route("api/backup/Groups/{id}/GroupFields/{fieldname}")]
        public async Task<IActionResult> DeleteGroupFields(int id, string fieldName)
        {
            //Check Permissions
            if (!CanUserAccessGroup(id))
            {
                return StatusCode(System.Net.HttpStatusCode.Unauthorized);
            }
            // Loads at most one field for the group and name. If more than one matches,
            // `SingleOrDefaultAsync` throws.
            BackupGroupFields backupGroup = await GetBackupGroupField(id, fieldName).SingleOrDefaultAsync();
            if (backupGroup != null)
            {
                _context.BackupGroupField.Remove(backupGroup);
                await _context.SaveChangesAsync();
            }

            // The method returns 204 whether or not a field was removed, so deleting a field that
            // does not exist gets the same answer.
            return StatusCode(System.Net.HttpStatusCode.NoContent);

        }

        [ProducesResponseType(typeof(List<dtoBackupGroupsField>), 200)]
        [RightBasedAccessControl(Right = "service.GetGroups")]
        [HttpGet]
        [Route("api/backup/Groups/Companies")]
        public IActionResult GetGroupCompanies()
        {
            var companies = GetBackupGroupCompaniesWithGuids();

            return Ok(companies);
        }

        /// <summary>
        /// The attribute checks `group.UpdateSettings` against `NewCompanyGroupId`. The old group
        /// id is checked by hand below, because it is optional.
        /// </summary>
        [RightBasedAccessControl(Right = "group.UpdateSettings", ExtraActionArguments = new[] { "groupId", "{company.NewCompanyGroupId}" })]
        [HttpPut]
        [Route("api/backup/Groups/Companies")]
        public async Task<IActionResult> PutGroupCompany([FromBody] dtoBackupGroupCompanyUpdate company)
        {
            // Both the right and the group access must hold for the old group, and group access
            // must hold for the new one. Any failure returns 403 before any read or write.
            if (company.OldCompanyGroupId != null){
                if (!AccessControlService.HasRequiredRight("group.UpdateSettings", new ReadOnlyDictionary<string, object>(new Dictionary<string, object>() { { "groupId", (int)company.OldCompanyGroupId } }))) {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
                if (!CanUserAccessGroup((int)company.OldCompanyGroupId)) {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
            }
            if (!CanUserAccessGroup(company.NewCompanyGroupId)){
                return StatusCode(System.Net.HttpStatusCode.Forbidden);
            }

            // With no old group id there is nothing to move, so the method goes straight to the
            // insert path.
            var currentCompanies = company.OldCompanyGroupId == null
                ? null
                : await GetBackupGroupCompany((int)company.OldCompanyGroupId, company.OldCompanyParentGroupId)
                    .SingleOrDefaultAsync();

            // This insert path also runs when an old id was given but no record matched the old
            // group and parent pair. In that case a new record is created instead of an error
            // being returned.
            if (currentCompanies == null)
            {
                // Returns a 400 rather than adding a second record with the same group id and
                // parent id.
                if ( await GetBackupGroupCompany(company.NewCompanyGroupId, company.NewCompanyParentGroupId).AnyAsync() )
                {
                    throw new HttpException(400, "Company record already exist with matching Id and parentId");
                }
                _context.BackupGroupCompany.Add(new BackupGroupCompanies
                {
                    CompanyGroupId = company.NewCompanyGroupId,
                    CompanyParentGroupId = company.NewCompanyParentGroupId,
                    Hierarchical = company.Hierarchical,
                    Reseller = company.Reseller
                });
                await _context.SaveChangesAsync();
            }
            else
            {

                // Moves the existing record to the new group and parent ids and overwrites both
                // flags. This path does not run the duplicate check from the insert path.
                currentCompanies.CompanyGroupId = company.NewCompanyGroupId;
                currentCompanies.CompanyParentGroupId = company.NewCompanyParentGroupId;
                currentCompanies.Hierarchical = company.Hierarchical;
                currentCompanies.Reseller = company.Reseller;
                await _context.SaveChangesAsync();
            }
            return StatusCode(System.Net.HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Has no rights attribute, because the group to check is known only once the record is
        /// loaded. The order is: load, return 404 if missing, check the right on the record's
        /// group, check group access, then delete.
        /// </summary>
        [HttpDelete]
        [Route("api/backup/Groups/Companies/{id}")]
        public async Task<IActionResult> DeleteGroupCompany(int id)
        {
            var company = await GetBackupGroupCompanyForId(id)
                .SingleOrDefaultAsync();
            if(company == null) {
                return StatusCode(System.Net.HttpStatusCode.NotFound);
            }
            // Checks the right against the stored `CompanyGroupId`, not against the route id,
            // which identifies the company record itself.
            if (!AccessControlService.HasRequiredRight("group.UpdateSettings", new ReadOnlyDictionary<string, object>(new Dictionary<string, object>() { { "groupId", company.CompanyGroupId } }))) {
                return StatusCode(System.Net.HttpStatusCode.Forbidden);
            }
            if (!CanUserAccessGroup(company.CompanyGroupId)){
                return StatusCode(System.Net.HttpStatusCode.Forbidden);
            }

            _context.BackupGroupCompany.Remove(company);
            await _context.SaveChangesAsync();
            return StatusCode(System.Net.HttpStatusCode.NoContent);

        }
    }
}
