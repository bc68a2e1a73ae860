/*
 * Handles a POST that creates a backup group under a parent group. The parent is found in one of
 * three ways: by the ParentId the client sent, by the caller's own admin group, or by the Root
 * group. A create DTO is then seeded with the parent's settings and overlaid with the fields the
 * client actually sent. The merged values are checked one rule after another, and each failure
 * fills `result`. Only when `result` is still null does the code insert the group, copy the
 * parent's retention policy, save, audit, run the licence-inheritance procedure and return 201.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Web.OData;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Net.Http;
using Garmevan.StoragePlatform.AccountServer.Models;
using System.Threading;
using System.Threading.Tasks;
using Renvinex.Utilities.Strings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
    public partial class GroupsController : ASBaseDbApiController
    {
        // POST /api/Groups
        [HttpPost]
        public virtual async Task<IActionResult> PostGroup([FromBody] Delta<dtoBackupGroupCreate> groupDelta)
        {
            // Stays null while every check passes. Each failing check assigns a BadRequest, and
            // later steps test for null, so the first error set is the one returned and is never
            // overwritten.
            var result = default(IActionResult);
            // Needed beyond validation as well: the create step reads its Id, OverSpill,
            // RetentionPolicy and RetentionEnabled.
            BackupGroups parentGroup = null;
            dtoBackupGroupCreate backupGroup = null;
            // Assigned only once validation reaches the range checks. Creation can run only on
            // that path, so CreatedOn, ModifiedOn and the audit entry all share one timestamp.
            var now = default(DateTime);

            // A null delta is rejected before any database lookup.
            if (groupDelta == null)
            {
                result = BadRequest("Invalid input");
            }
            else
            {
                // The changed property names are the fields the client really sent. Later "was
                // this specified?" tests rely on them to tell sent values apart from values
                // inherited from the parent.
                var changedPropertyNames = groupDelta.GetChangedPropertyNames();
                // Turned into an array once, because Contains is called on it many times. When the
                // names already form an array it is reused as is.
                var propertyNames = changedPropertyNames as string[] ?? changedPropertyNames.ToArray();

                ModelStateDictionary invalidRequiredFieldsResponse;

                // Returns null when every required dtoBackupGroupCreate field is among the sent
                // names. Otherwise the returned model-state errors become the 400 response.
                if ((invalidRequiredFieldsResponse = ValidateRequiredFields<dtoBackupGroupCreate>(propertyNames)) == null)
                {
                    // Taken only when ParentId was sent with a non-null value. A ParentId sent as
                    // null falls to the else branch, as if it had been omitted.
                    if (groupDelta.TryGetPropertyValue(nameof(dtoBackupGroupCreate.ParentId), out object parentGroupId) && parentGroupId != null)
                    {
                        // The delta must hold a boxed int here, because unboxing to int does not
                        // convert other numeric types.
                        int parentId = (int)parentGroupId;

                        // A parent may be of any type except Group, so a plain Group can never
                        // hold children.
                        parentGroup = await BackupGroups.SingleOrDefaultAsync(g => g.Id == parentId && g.GroupType != (int)GroupType.Group);

                        if (parentGroup == null)
                        {
                            // The first lookup missed. A group admin may still use their own admin
                            // group as the parent; for example, the admin of group 12 posting
                            // ParentId=12. This fallback queries _context.BackupGroup directly and
                            // skips deleted rows.
                            var callContext = GetCallContext();

                            if (callContext.GroupAdmin && callContext.AdminBackupGroup != null && callContext.AdminBackupGroup.Value == parentId)
                            {
                                parentGroup = await _context.BackupGroup
                                    .SingleOrDefaultAsync(g => g.Id == parentId && g.GroupType != (int)GroupType.Group && g.Deleted == false);
                            }

                            if (parentGroup == null)
                            {
                                // Any parent that neither lookup could find is reported against
                                // the ParentId field.
                                result = BadRequest(GetModelStateError(nameof(dtoBackupGroupCreate.ParentId), "The ParentId is not valid.  Please specify a valid Collection"));
                            }
                        }
                    }
                    else
                    {
                        // No ParentId was given, so the parent defaults from who is calling: a
                        // group admin gets their admin group and anyone else gets the Root group.
                        var callContext = GetCallContext();

                        if (callContext.GroupAdmin)
                        {
                            // A group admin with no AdminBackupGroup leaves parentGroup null,
                            // which leads to the error below.
                            if (callContext.AdminBackupGroup != null)
                            {
                                parentGroup = await _context.BackupGroup
                                    .SingleOrDefaultAsync(g => g.Id == callContext.AdminBackupGroup.Value && g.GroupType != (int)GroupType.Group && g.Deleted == false);
                            }

                            if (parentGroup == null)
                            {
                                result = BadRequest("The parent Group for the Group Admin could not be found");
                            }
                        }
                        else
                        {
                            // SingleOrDefaultAsync expects at most one non-deleted Root row; it
                            // throws if there are several. This is one reason the API refuses to
                            // create Root groups further down.
                            parentGroup = await _context.BackupGroup
                                .SingleOrDefaultAsync(g => g.GroupType == (int)GroupType.Root /* BackupGroup.GroupAccount.Root */ && g.Deleted == false);

                            if (parentGroup == null)
                            {
                                result = BadRequest("The Root Group could not be found");
                            }
                        }
                    }

                    // Reached without an error only when some parent was found; every null outcome
                    // above has already set result.
                    if (parentGroup != null)
                    {
                        // Seeding from the parent means any field the client leaves out inherits
                        // the parent's value. Name, GroupType and ParentId also start as the
                        // parent's values until the patch overrides them. ProductId, LevelId,
                        // ExternalRef and DisableDate are not seeded, so they keep their DTO
                        // defaults unless sent.
                        backupGroup = new dtoBackupGroupCreate()
                        {
                            Name = parentGroup.Name,
                            GroupType = (GroupType)parentGroup.GroupType,
                            ParentId = parentGroup.Id,
                            GroupKey = parentGroup.GroupKey,
                            MaxSizeGB = parentGroup.MaxSize,
                            OverSpill = parentGroup.OverSpill,
                            DefaultLimitMB = parentGroup.DefaultLimit,
                            SisBehaviour = (SisBehaviour?)parentGroup.SisBehaviour,

                            BackupServerId = parentGroup.BackupServerId,
                            StoragePoolId = parentGroup.StoragePoolId,

                            SmallFileThreshold = parentGroup.SmallFileThreshold,

                            NotifyType = (NotifyType?)parentGroup.NotifyType,
                            RollupWindowMin = parentGroup.RollupWindowMin,
                            RollupWindowMax = parentGroup.RollupWindowMax,
                            RollupMonthly = parentGroup.RollupMonthly,
                            RollupCount = parentGroup.RollupCount,
                            RollupCountOnMirror = parentGroup.RollupCountOnMirror,

                            AccountManager = parentGroup.AccountManager,

                            MirroringEnabled = parentGroup.MirroringEnabled,
                            RestoreFromMirrorEnabled = parentGroup.RestoreFromMirrorEnabled,

                            AutoUpdate = (AutoUpdateMode?)parentGroup.AutoUpdate,
                            HsmEnabled = parentGroup.HSMEnabled,
                            BakReferEnabled = parentGroup.BakReferEnabled,
                            NotificationEmails = parentGroup.NotificationEmails,
                            NotificationEmailsSender = parentGroup.NotificationEmailsSender,
                            NotifyMessage1 = parentGroup.NotifyMessage1,
                            NotifyMessage2 = parentGroup.NotifyMessage2,
                            NotifyMessage3 = parentGroup.NotifyMessage3
                        };

                        // Applies the sent fields over the seeded values. This must happen before
                        // the checks below, because they read the merged DTO.
                        groupDelta.Patch(backupGroup);

                        // ParentId can only be null here if the client sent it as null. It is then
                        // set to the parent actually resolved (the admin group or Root), so the
                        // saved row always has a parent.
                        if (backupGroup.ParentId == null)
                        {
                            backupGroup.ParentId = parentGroup.Id;
                        }

                        // Its outcome is read through ModelState on the next line, so it has to
                        // run after the patch.
                        Validate(backupGroup);

                        if (ModelState.IsValid)
                        {
                            // One timestamp is taken for the whole create, so the created,
                            // modified and audit times match exactly.
                            now = DateTime.UtcNow;
                            IActionResult errorResponse = null;
                            double freeSpaceGB;

                            // Validate the incoming data

                            if (Enum.IsDefined(typeof(GroupType), (int)backupGroup.GroupType) == false)
                            {
                                // Catches a GroupType integer that matches no GroupType member,
                                // such as an arbitrary number sent by the client.
                                result = BadRequest(GetModelStateError(nameof(backupGroup.GroupType), "The GroupType is not valid.  Please specify a valid value"));
                            }
                            else if (backupGroup.GroupType == GroupType.Root)
                            {
                                // Root groups are never created through this endpoint, which keeps
                                // the single-Root lookup above valid.
                                result = BadRequest(GetModelStateError(nameof(backupGroup.GroupType), "Cannot create a Root Collection though the API"));
                            }
                            // Detect any invalid characters in the Name
                            else if (ValidateName_InvalidCharacters(backupGroup.Name, ref errorResponse) == false ||
                                     // Ensure the name is valid, and doesn't already exist in the Parent
                                     ValidateName_ExistingName(backupGroup.Name, parentGroup.Id, ref errorResponse) == false)
                            {
                                // errorResponse holds whichever name check failed. Because of the
                                // short-circuit ||, the duplicate-name check against the parent's
                                // children runs only when the characters are valid.
                                result = errorResponse;
                            }
                            else
                            {
                                // -1 is accepted as another way to say unlimited and is stored as
                                // 0. So -1 passes the negative check below, while -2 is rejected.
                                if (backupGroup.MaxSizeGB == -1)
                                {
                                    backupGroup.MaxSizeGB = 0;   // Infinite
                                }

                                if (backupGroup.MaxSizeGB < 0)
                                {
                                    result = BadRequest(GetModelStateError("MaxSize", "MaxSize has an invalid value.  It must be a positive number or 0 (unlimited)"));
                                }
                                else if (propertyNames.Contains(nameof(dtoBackupGroupCreate.OverSpill)) && backupGroup.OverSpill > parentGroup.OverSpill
                                         && (parentGroup.GroupType != (int)GroupType.Root || parentGroup.OverSpill > 0 /* The root group allows overspill up to 100% */))
                                {
                                    // The overspill rule applies only when OverSpill was sent and
                                    // exceeds the parent's value. A Root parent with 0 is exempt.
                                    // Example: a Collection parent with 10 and a request of 20
                                    // gives "restricts Overspill to 10% or less". A non-root
                                    // parent with 0 gives "0%" with no suffix.
                                    var less = parentGroup.OverSpill > 0 ? " or less" : string.Empty;
                                    result = BadRequest(GetModelStateError(nameof(backupGroup.OverSpill), "The parent Collection restricts Overspill to {0}%{1}".FormatWith(parentGroup.OverSpill, less)));
                                }
                                else if (parentGroup.MaxSize > 0 && 
                                         (parentGroup.GroupType != (int)GroupType.Root || ASGlobals.MaxAllocationGB != -1 /* -1 == Infinite quota */) &&
                                         backupGroup.MaxSizeGB > (freeSpaceGB = GroupManager.GetFreeSpaceInGroupGB(parentGroup.Id)))
                                {
                                    // freeSpaceGB is assigned inside the condition, and only after
                                    // the earlier operands pass, so it always holds a value when
                                    // this branch runs. The check is skipped when the parent is
                                    // unlimited (MaxSize 0), or when it is Root and the global
                                    // allocation is -1. Example: free space 50 and a request of 80
                                    // gives an error citing 50 GB. A request of 0 (unlimited)
                                    // passes.
                                    result = BadRequest(GetModelStateError("MaxSize", "The storage limit cannot be greater than the available free space ({0} GB)".FormatWith(freeSpaceGB)));
                                }
                                else if (backupGroup.DefaultLimitMB < 0 || (backupGroup.MaxSizeGB > 0 && backupGroup.DefaultLimitMB > backupGroup.MaxSizeGB*1024))
                                {
                                    // DefaultLimitMB is compared with MaxSizeGB*1024, which turns
                                    // GB into MB. Example: MaxSizeGB 5 allows up to 5120 MB, so
                                    // 6000 is rejected with "5120 MB (5 GB)". With MaxSizeGB 0,
                                    // only negative limits are rejected.
                                    var message = "DefaultLimitMB must be greater than 0";

                                    if (backupGroup.MaxSizeGB > 0)
                                    {
                                        message += " but not exceed the maximum size of {0} MB ({1} GB)".FormatWith(backupGroup.MaxSizeGB*1024, backupGroup.MaxSizeGB);
                                    }

                                    result = BadRequest(GetModelStateError(nameof(backupGroup.DefaultLimitMB), message));
                                }
                                else
                                {
                                    // Validate the Storage Pool, inheriting from the parent group if needs be
                                    var backupServerSpecified = propertyNames.Contains(nameof(dtoBackupGroupCreate.BackupServerId));

                                    // Neither allocation target is set after the merge. The empty
                                    // branches accept the parent's setting as it is. Failing that,
                                    // a system with exactly one storage pool uses that pool, and
                                    // otherwise the request is rejected.
                                    if (backupGroup.BackupServerId == null && backupGroup.StoragePoolId == null)
                                    {
                                        // The parent group must have either a StoragePoolId or a BackupServerId assigned

                                        if (parentGroup.StoragePoolId != null)
                                        {
                                            // The parent group specified a valid StoragePoolId
                                        }
                                        else if (parentGroup.BackupServerId != null)
                                        {
                                            // The parent group specified a BackupServerId use it
                                        }
                                        else if (_context.StoragePool.Count() == 1 /* No parent allocation found, but systems supports only a single storage pool */
                                            && _context.StoragePool.FirstOrDefault() is StoragePools defaultStoragePool)
                                        {
                                            // Use the only storage pool in the system

                                            backupGroup.StoragePoolId = defaultStoragePool.Id;
                                        }
                                        else
                                        {
                                            // Only changes the wording of the message, so it names
                                            // the Root Collection when the parent is Root.
                                            var parentType = parentGroup.GroupType == (int)GroupType.Root ? "Root" : "parent";

                                            result = BadRequest(GetModelStateError(nameof(backupGroup.StoragePoolId),
                                                "The {0} Collection must have either a Storage Pool or Backup Server assigned for Account allocation".FormatWith(parentType)));
                                        }
                                    }
                                    else if ((backupGroup.BackupServerId == null || (backupGroup.StoragePoolId != null && !backupServerSpecified)) && await _context.StoragePool.AnyAsync(p => p.Id == backupGroup.StoragePoolId.Value) == false)
                                    {
                                        // The pool ID will be used, either because no server is
                                        // set, or because both are set and the server was only
                                        // inherited, but no pool has that ID. A pool the client
                                        // sent is reported as invalid input. An inherited pool is
                                        // blamed on the parent Collection.
                                        if (propertyNames.Contains(nameof(dtoBackupGroupCreate.StoragePoolId)))
                                        {
                                            result = BadRequest(GetModelStateError(nameof(backupGroup.StoragePoolId), "Please specify a valid Storage Pool"));
                                        }
                                        else
                                        {
                                            var parentType = parentGroup.GroupType == (int)GroupType.Root ? "Root" : "parent";
                                            var groupType = backupGroup.GroupType == GroupType.Collection ? "Collection" : "Group";

                                            result = BadRequest(GetModelStateError(nameof(backupGroup.StoragePoolId),
                                                "The {0} cannot inherit an invalid StoragePoolId from the {1} Collection. Please correct the {1} Collection or specify details for Account allocation".FormatWith(groupType, parentType)));
                                        }
                                    }

                                    // Settles the case where both are set. If the client sent
                                    // both, it is a conflict. If the client sent only the server,
                                    // the inherited pool is dropped. If the server was only
                                    // inherited, it is dropped and the pool kept. Example: a
                                    // parent with server 3 and pool 7, and nothing sent, keeps
                                    // pool 7.
                                    if (result == null && backupGroup.BackupServerId != null)
                                    {
                                        if (backupGroup.StoragePoolId != null)
                                        {
                                            if (backupServerSpecified)
                                            {
                                                if (propertyNames.Contains(nameof(dtoBackupGroupCreate.StoragePoolId)))
                                                {
                                                    result = BadRequest(GetModelStateError(nameof(backupGroup.BackupServerId), "The Group cannot have both a Backup Server and a Storage Pool assigned for Account allocation"));
                                                }
                                                else
                                                {
                                                    backupGroup.StoragePoolId = null;
                                                }
                                            }
                                            else
                                            {
                                                backupGroup.BackupServerId = null;
                                            }
                                        }
                                        // A server that survives must exist, must not be deleted
                                        // and must be a StorageServer. The message blames the
                                        // input or the parent depending on whether the client sent
                                        // it.
                                        if (result == null && backupGroup.BackupServerId != null && await _context.BackupServer.AnyAsync(s => s.Id == backupGroup.BackupServerId.Value && s.Deleted == false && s.ServerTypeId == (int)PresetServerType.StorageServer) == false)
                                        {
                                            if (backupServerSpecified)
                                            {
                                                result = BadRequest(GetModelStateError(nameof(backupGroup.BackupServerId), "Please specify a valid Backup Server"));
                                            }
                                            else
                                            {
                                                var parentType = parentGroup.GroupType == (int)GroupType.Root ? "Root" : "parent";
                                                var groupType = backupGroup.GroupType == GroupType.Collection ? "Collection" : "Group";

                                                result = BadRequest(GetModelStateError(nameof(backupGroup.BackupServerId),
                                                    "The {0} cannot inherit an invalid BackupServerId from the {1} Collection. Please correct the {1} Collection or specify details for Account allocation".FormatWith(groupType, parentType)));
                                            }
                                        }
                                    }

                                    if (result == null)
                                    {
                                        // Each rollup check runs only when a related field was
                                        // sent, but it compares the merged values. Inherited
                                        // settings alone are never rejected.
                                        var rollupDateSpecified = propertyNames.Contains(nameof(dtoBackupGroupCreate.RollupMonthly));
                                        var rollupWindowMinSpecified = propertyNames.Contains(nameof(dtoBackupGroupCreate.RollupWindowMin));
                                        var rollupWindowMaxSpecified = propertyNames.Contains(nameof(dtoBackupGroupCreate.RollupWindowMax));

                                        // Validate the Rollup setting and ensure that they are specified (if needs be):
                                        if (rollupDateSpecified || rollupWindowMinSpecified)
                                        {
                                            // A window requires RollupWindowMin unless
                                            // RollupMonthly is true. If either bound is null, the
                                            // >= comparison on nullables is false, so the ordering
                                            // test passes. Example: min 5 with max 3 is rejected.
                                            if (backupGroup.RollupMonthly == false && backupGroup.RollupWindowMin == null)
                                            {
                                                result = BadRequest(GetModelStateError(nameof(dtoBackupGroupCreate.RollupWindowMin), "RollupWindowMin cannot be null when a Rollup window is specified (RollupMonthly=false)"));
                                            }
                                            else if (backupGroup.RollupWindowMin >= backupGroup.RollupWindowMax)
                                            {
                                                result = BadRequest(GetModelStateError(nameof(dtoBackupGroupCreate.RollupWindowMin), "RollupWindowMin must be less than RollupWindowMax"));
                                            }
                                        }

                                        // Mirrors the check above for the maximum. When both
                                        // fields are sent and out of order, only the first error
                                        // is returned, because of the result guard.
                                        if (result == null && (rollupDateSpecified || rollupWindowMaxSpecified))
                                        {
                                            if (backupGroup.RollupMonthly == false && backupGroup.RollupWindowMax == null)
                                            {
                                                result = BadRequest(GetModelStateError(nameof(dtoBackupGroupCreate.RollupWindowMax), "RollupWindowMax cannot be null when a Rollup window is specified (RollupMonthly=false)"));
                                            }
                                            else if (backupGroup.RollupWindowMin >= backupGroup.RollupWindowMax)
                                            {
                                                result = BadRequest(GetModelStateError(nameof(dtoBackupGroupCreate.RollupWindowMax), "RollupWindowMin must be less than RollupWindowMax"));
                                            }
                                        }

                                        // Validate the maximum small file size:
                                        if (result == null && propertyNames.Contains(nameof(dtoBackupGroupCreate.SmallFileThreshold)))
                                        {
                                            // The threshold is capped at the byte-array length
                                            // limit from the Streams helper extensions. It is
                                            // checked only when sent, so an inherited value is not
                                            // capped here.
                                            int maxSmallFileThreshold = Renvinex.Utilities.Streams.Extensions.MaxByteArrayLength;

                                            if (backupGroup.SmallFileThreshold > maxSmallFileThreshold)
                                            {
                                                result = BadRequest(
                                                    GetModelStateError(nameof(dtoBackupGroupCreate.SmallFileThreshold),
                                                        "SmallFileThreshold is restricted to a maximum of {0} bytes".FormatWith(maxSmallFileThreshold)));
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Returns the errors that validation added to ModelState.
                            result = BadRequest(ModelState);
                        }
                    }
                }
                else
                {
                    // Missing required fields are reported together with their model-state
                    // details.
                    result = BadRequest(invalidRequiredFieldsResponse);
                }
            }

            // ModelState is checked again, so errors added during the name checks without setting
            // result still block the insert.
            if (result == null && ModelState.IsValid == true)
            {
                // Create the group

                var group = new BackupGroups()
                {
                    Name = backupGroup.Name,
                    GroupType = (int)backupGroup.GroupType,
                    ParentId = backupGroup.ParentId,
                    ProductId = backupGroup.ProductId,
                    LevelId = backupGroup.LevelId,
                    GroupKey = backupGroup.GroupKey,

                    GroupGuid = Guid.NewGuid(),

                    MaxSize = backupGroup.MaxSizeGB,
                    OverSpill = backupGroup.OverSpill,
                    DefaultLimit = backupGroup.DefaultLimitMB,
                    SisBehaviour = (int?)backupGroup.SisBehaviour,

                    BackupServerId = backupGroup.BackupServerId,
                    StoragePoolId = backupGroup.StoragePoolId,

                    SmallFileThreshold = backupGroup.SmallFileThreshold,

                    NotifyType = (int?)backupGroup.NotifyType,
                    RollupWindowMin = backupGroup.RollupWindowMin,
                    RollupWindowMax = backupGroup.RollupWindowMax,
                    RollupMonthly = backupGroup.RollupMonthly,
                    RollupCount = backupGroup.RollupCount,
                    RollupCountOnMirror = backupGroup.RollupCountOnMirror,

                    AccountManager = backupGroup.AccountManager,

                    MirroringEnabled = backupGroup.MirroringEnabled,
                    RestoreFromMirrorEnabled = backupGroup.RestoreFromMirrorEnabled,

                    AutoUpdate = (int?)backupGroup.AutoUpdate,
                    HSMEnabled = backupGroup.HsmEnabled,
                    BakReferEnabled = backupGroup.BakReferEnabled,
                    NotificationEmails = backupGroup.NotificationEmails,
                    NotificationEmailsSender = backupGroup.NotificationEmailsSender,
                    NotifyMessage1 = backupGroup.NotifyMessage1,
                    NotifyMessage2 = backupGroup.NotifyMessage2,
                    NotifyMessage3 = backupGroup.NotifyMessage3,

                    ExternalRef = backupGroup.ExternalRef,

                    Deleted = false,
                    CreatedOn = now,
                    ModifiedOn = now,
                    ModifiedBy = Thread.CurrentPrincipal.Identity!.Name,
                    DisableDate = backupGroup.DisableDate
                };

                // A new RetentionPolicies object, filled from the parent's public properties, is
                // attached instead of the parent's own instance. RetentionEnabled is copied only
                // when the parent has a policy.
                if (parentGroup.RetentionPolicy != null)
                {
                    group.RetentionPolicy = new RetentionPolicies();
                    Renvinex.Utilities.Reflection.CopyPublicProperties(group.RetentionPolicy, parentGroup.RetentionPolicy);

                    group.RetentionEnabled = parentGroup.RetentionEnabled;
                }

                // The group is saved before the audit entry because the audit needs the Id
                // assigned on insert. The audit is then saved with a second call.
                _context.BackupGroup.Add(group);

                await _context.SaveChangesAsync();

                AuditBackupGroup(group.Id, "Created", modifiedOn: now);

                await _context.SaveChangesAsync();

                Logger.Info($"Backup Group '{backupGroup.Name}' has been added");

                // Important: the dtoBackupGroupCreate group has to be returned because this is used to bind the location header uri for the new resource

                backupGroup.Id = group.Id;
                // The DTO is the response body, so it receives the new Id and Guid.
                backupGroup.Guid = group.GroupGuid;

                // Inherit the settings from the parent
                // (NOTE: THIS CANNOT BE PART OF THE ABOVE TRANSACTION BECAUSE OF THE MIXTURE OF EF COMPONENTS AND THE TABLE BEING PART OF THE TRANSACTION)

                var groupIdParm = new SqlParameter("@groupId", group.Id);
                // The two settings are passed to the procedure so that it decides which licences
                // and features the new group inherits from its parent.
                var licencesParm = new SqlParameter("@Licences", ASGlobals.Settings.NewGroupInheritLicences);
                var featuresParm = new SqlParameter("@Features", ASGlobals.Settings.NewGroupInheritFeatures);

                // Runs synchronously after both saves, because it needs the committed group Id.
                _context.Database.ExecuteSqlCommand("EXEC InheritGroupLicences @GroupId, @Licences, @Features", groupIdParm, licencesParm, featuresParm);

                Logger.Info($"Backup Group '{backupGroup.Name}' has been added");

                // Produces a 201 whose Location header points at the GetGroup action on Groups,
                // with GroupId as the route value, and whose body is the DTO.
                result = new CreatedAtActionResult("GetGroup", "Groups", new { GroupId = group.Id }, backupGroup);
            }

            // On failure this holds the first BadRequest set above; on success it holds the 201
            // result.
            return result;
        }
    }
}
