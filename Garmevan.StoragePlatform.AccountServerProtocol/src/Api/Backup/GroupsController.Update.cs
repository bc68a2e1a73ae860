/*
 * Handles updates to a backup group by applying a partial patch over a snapshot of the stored
 * record, checking the result against the group hierarchy, quotas and storage assignment, then
 * saving and auditing it. The PATCH action only forwards to the older PUT action, so both routes
 * share one path. That path opens one database transaction and validates field by field, returning
 * BadRequest on the first failure. It then copies the patched values onto a freshly loaded entity,
 * writes an audit row per real change, saves, optionally runs the move procedure, and commits.
 * Account settings for the group are queued for refresh only after the commit.
 */
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Garmevan.StoragePlatform.AccountServer.Web.OData;
using Microsoft.Data.SqlClient;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
    public partial class GroupsController : ASBaseDbApiController
    {
        /* PATCH /api/Groups/{groupId} */
        /// <summary>
        /// Updates the BackupGroup record with the changed properties of the patch (the v2 of
        /// UpdateBackupGroup, which it runs).
        /// </summary>
        [HttpPatch]
        public Task<IActionResult> PatchGroup(int groupId, [FromBody] Delta<dtoBackupGroupUpdate> patch)
        {
            // Both routes run identical logic, so any rule added to UpdateBackupGroup applies to
            // the PATCH route as well.
            return UpdateBackupGroup(groupId, patch);
        }

        /* POST /api/v1/backup/groups/{groupId} */
        /// <summary>
        /// Updates the BackupGroup record
        /// </summary>
        /// <param name="groupId">The ID of the Group to be updated</param>
        /// <param name="patch">The updated data</param>
        /// <returns>A status code on success or failure of the update operation</returns>
        /// <example>/api/v1/backup/groups</example>
        /// <remarks>This is not intended to be used externally, use UpdateBackupGroup2 instead</remarks>
        [Obsolete(message: "Use v2 instead", error: false)]
        [HttpPut]
        public async Task<IActionResult> UpdateBackupGroup(int groupId, Delta<dtoBackupGroupUpdate> patch)
        {
            // The group is looked up by its id as an invariant-culture string before the patch is
            // checked. A null body therefore yields BadRequest whether or not the id exists, and
            // NotFound only comes back for a non-null patch.
            var bGroup = await GetBackupGroupOrDefault(groupId.ToInvariantString());

            if (patch == null)
                return BadRequest("Invalid input");

            if (bGroup == null)
            {
                return NotFound();
            }
            
            //Start a transaction so we can rollback if needed, esp. on a move operation
            using var transaction = _context.Database.BeginTransaction();
            // Every exit after this point except the final success path returns without calling
            // Commit; the rename failure, the move failure and the outer catch also roll back
            // explicitly.
            try
            {
                // The DTO is a copy of the stored values, with enum fields cast from their integer
                // columns. The patch is applied to this copy rather than to the entity, so a
                // rejected request leaves the tracked entity untouched. DisableDate is not copied,
                // so it is non-null afterwards only if the patch supplied it.
                var backupGroup = new dtoBackupGroupUpdate
                {
                    Name = bGroup.Name,
                    GroupType = (GroupType)bGroup.GroupType,
                    ParentId = bGroup.ParentId,
                    ProductId = bGroup.ProductId,
                    LevelId = bGroup.LevelId,
                    GroupKey = bGroup.GroupKey,
                    MaxSizeGB = bGroup.MaxSize,
                    OverSpill = bGroup.OverSpill,
                    Disabled = bGroup.Disabled,
                    DefaultLimitMB = bGroup.DefaultLimit,
                    SisBehaviour = (SisBehaviour?)bGroup.SisBehaviour,
                    BackupServerId = bGroup.BackupServerId,
                    StoragePoolId = bGroup.StoragePoolId,
                    SmallFileThreshold = bGroup.SmallFileThreshold,
                    NotifyType = (NotifyType?)bGroup.NotifyType,
                    RollupWindowMin = bGroup.RollupWindowMin,
                    RollupWindowMax = bGroup.RollupWindowMax,
                    RollupMonthly = bGroup.RollupMonthly,
                    RollupCount = bGroup.RollupCount,
                    RollupCountOnMirror = bGroup.RollupCountOnMirror,
                    AccountManager = bGroup.AccountManager,
                    MirroringEnabled = bGroup.MirroringEnabled,
                    RestoreFromMirrorEnabled = bGroup.RestoreFromMirrorEnabled,
                    AutoUpdate = (AutoUpdateMode?)bGroup.AutoUpdate,
                    HsmEnabled = bGroup.HSMEnabled,
                    BakReferEnabled = bGroup.BakReferEnabled,
                    NotificationEmails = bGroup.NotificationEmails,
                    NotificationEmailsSender = bGroup.NotificationEmailsSender,
                    NotifyMessage1 = bGroup.NotifyMessage1,
                    NotifyMessage2 = bGroup.NotifyMessage2,
                    NotifyMessage3 = bGroup.NotifyMessage3,
                    ExternalRef = bGroup.ExternalRef,
                    ClientMaxVersion = bGroup.ClientMaxVersion,
                    MirrorPriority = bGroup.MirrorPriority
                };
                // Maps each changed property name to its value before patching. Later checks
                // compare against these old values, and the audit loop writes them as the previous
                // value.
                var changeMap = new Dictionary<string, object>();

                // Materialised once so the names can be searched repeatedly; the audit loop later
                // reads the names from the patch itself.
                string[] changedProperties = patch.GetChangedPropertyNames().ToArray();

                // capture current values.
                foreach (string name in changedProperties)
                    changeMap[name] = backupGroup.GetType().GetProperty(name).GetValue(backupGroup);
                // Patching must follow the capture above; otherwise changeMap would hold the new
                // values and every comparison would see no change.
                patch.Patch(backupGroup);

                // Checks the DTO via model validation attributes
                Validate(backupGroup);
                // Attribute validation runs on the merged DTO, so stored values the patch did not
                // touch are validated too.
                if (!ModelState.IsValid)
                // Return summary web api input validation error
                    return BadRequest(ModelState);

                // Validation complete - Effect the change.
                DateTime now = DateTime.UtcNow;
                // Filled through ref by the name validators and returned as-is when one of them
                // fails.
                IActionResult error = null;

                //Check that the GroupType hasn't changed
                if (changedProperties.Contains("GroupType") && backupGroup.GroupType != (GroupType)changeMap["GroupType"])
                {
                    // GroupType may appear in the patch only with its current value; e.g. patching
                    // a Collection with GroupType Collection passes, while Group is rejected.
                    return BadRequest(GetModelStateError("GroupType", "The GroupType cannot be changed"));
                }

                // Holds the resolved parent for the rest of the request. The OverSpill and
                // MaxSizeGB blocks reuse it, and changeOfParent tells them a lookup has already
                // been done.
                var parentGroup = (BackupGroups)null;

                //Check that the ParentId exists
                bool changeOfParent = false, movingGroup = false;
                // changeOfParent is set whenever a parent has been resolved here, while
                // movingGroup is set only when the resolved ParentId differs from the stored one.
                // Only movingGroup triggers the move procedure and the free-space check against
                // the new parent.
                if (changedProperties.Contains("ParentId"))
                {
                    //Check that the Root Collection isn't being assigned a ParentId
                    if (backupGroup.GroupType == GroupType.Root)
                    {
                        // A Root may keep a null ParentId in the patch; any non-null value is
                        // refused.
                        if (backupGroup.ParentId != null)
                        {
                            return BadRequest(GetModelStateError("ParentId", "The Root Collection cannot have a parent Group"));
                        }
                    }
                    else
                    {
                        // A non-root sent with a null ParentId is reattached to the admin group.
                        // The patch is rewritten too, so the audit loop records the id actually
                        // stored instead of null.
                        if (backupGroup.ParentId == null)
                        { 
                            //Assign the root as the parent
                            parentGroup = await GetAdminBackupGroupAsync();
                            if (parentGroup == null)
                                return BadRequest("A ParentId could not be assigned automatically");

                            backupGroup.ParentId = parentGroup.Id;
                            patch.TrySetPropertyValue("ParentId", parentGroup.Id);
                        }
                        else
                        {
                            // An explicit parent must be a non-Group record, so a group cannot sit
                            // under another Group. If no such record matches, the id is tried as
                            // an admin group before being refused.
                            parentGroup = await BackupGroups.SingleOrDefaultAsync(g => g.Id == (int)backupGroup.ParentId &&
                                                                                 g.GroupType != (int)GroupType.Group);
                            if (parentGroup == null)
                            {
                                parentGroup = await GetAdminBackupGroupAsync((int) backupGroup.ParentId);

                                if (parentGroup == null)
                                {
                                    return BadRequest(GetModelStateError("ParentId",
                                        "The ParentId is not valid.  Please specify a valid Collection"));
                                }
                            }
                        }

                        // Reached for any valid ParentId in the patch, even one equal to the
                        // current parent, so later blocks skip their own lookup.
                        changeOfParent = true;

                        // Example: stored ParentId 5, patched 5 gives no move; patched 7 sets
                        // movingGroup and forces the MaxSizeGB block to check free space in group
                        // 7.
                        if (backupGroup.ParentId != (int?) changeMap["ParentId"])
                            movingGroup = true;
                    }
                }

                //Check Group name for name changes
                if (changedProperties.Contains("Name") &&
                    !backupGroup.Name.Equals(changeMap["Name"]))
                {
                    // This block runs only when the name actually differs, so resending the
                    // current name skips validation and the rename procedure.
                    if (backupGroup.GroupType == GroupType.Root)
                    {
                        return BadRequest(GetModelStateError("Name",
                            "The name of the Root Collection cannot be changed"));
                    }

                    // Only non-root types reach this test, since Root returned above; the message
                    // names the type from GroupType.
                    if (backupGroup.ParentId is null && backupGroup.GroupType != GroupType.Root)
                    {
                        return BadRequest(
                            "The {0} has no Parent Collection".FormatWith(backupGroup.GroupType == GroupType.Collection
                                ? "Collection"
                                : "Group"));
                    }

                    // Both validators share error, and the first to fail sets it. Uniqueness is
                    // checked under the patched ParentId, which may be a new parent given in the
                    // same request.
                    if (!ValidateName_InvalidCharacters(backupGroup.Name, ref error) ||
                        !ValidateName_ExistingName(backupGroup.Name, backupGroup.ParentId, ref error))
                    {
                        return error;
                    }

                    // The rename procedure runs immediately inside the transaction, before the
                    // remaining checks; if a later check returns BadRequest, Commit is never
                    // reached.
                    var groupIdParam = new SqlParameter("@groupId",bGroup.Id);
                    var newGroupNameParam = new SqlParameter("@newGroupName", backupGroup.Name);
                    try
                    {
                        _context.Database.ExecuteSqlCommand("EXEC RenameBackupGroup @groupId, @newGroupName", groupIdParam, newGroupNameParam);
                    }
                    catch (Exception ex)
                    {
                        // Rolled back as the move's catch below does.
                        transaction.Rollback();
                        // The procedure's own error text is reported as the Name error.
                        return BadRequest(GetModelStateError("Name", ex.Message));
                    }
                }

                // OverSpill is a percentage per the messages below; it is checked against the
                // parent and, for a Collection, against its children.
                if (changedProperties.Contains("OverSpill"))
                {
                    //OverSpill cannot be assigned to the Root Collection
                    if (backupGroup.GroupType == GroupType.Root)
                    {
                        // Any non-zero OverSpill on the Root is refused, so sending 0 passes.
                        if (backupGroup.OverSpill != 0)
                            return BadRequest(GetModelStateError("OverSpill",
                                "The OverSpill of the Root Collection cannot be changed"));
                    }
                    else
                    {
                        // Looks the parent up only if the ParentId block did not, using the same
                        // non-Group query.
                        if (!changeOfParent)
                        {
                            parentGroup = await BackupGroups.SingleOrDefaultAsync(g => g.Id == (int)backupGroup.ParentId &&
                                                                                 g.GroupType != (int)GroupType.Group);
                            changeOfParent = true;
                        }

                        // Null here means the non-Group lookup found nothing, so the id is tried
                        // as an admin group; failure reports the parent as no longer valid.
                        if (parentGroup == null)
                        {
                            parentGroup = await GetAdminBackupGroupAsync((int)backupGroup.ParentId);

                            if (parentGroup == null)
                            {
                                return BadRequest("The Parent Collection is no longer valid. Unable to proceed");
                            }
                        }

                        // A child may not exceed its parent's OverSpill unless the parent is the
                        // Root; e.g. parent 10 with new 15 is refused, while under Root this check
                        // never fails.
                        if (backupGroup.OverSpill > parentGroup.OverSpill && parentGroup.GroupType != (int)GroupType.Root)
                        {
                            return BadRequest(GetModelStateError("OverSpill",
                                "The parent Collection restricts OverSpill to {0}% or less".FormatWith(parentGroup.OverSpill)));
                        }

                        //Check that the child Groups are not preventing OverSpill from being lowered
                        if (backupGroup.GroupType == GroupType.Collection)
                        {
                            // MaxAsync over a nullable projection returns null when the Collection
                            // has no child groups, which skips the check below.
                            var childGroupMaxOverSpill = await BackupGroups.Where(g => g.ParentId == bGroup.Id)
                                .Select(g => g.OverSpill).MaxAsync(o => (int?)o);

                            // Lowering is blocked below the highest child value; e.g. children at
                            // 5 and 20 with a new value of 10 fails, and a child maximum of 0
                            // never blocks.
                            if (childGroupMaxOverSpill != null && backupGroup.OverSpill < childGroupMaxOverSpill && childGroupMaxOverSpill > 0)
                            {
                                return BadRequest(GetModelStateError("OverSpill",
                                    "There is a Group within this Collection that prevents OverSpill to be adjusted below {0}%"
                                        .FormatWith(childGroupMaxOverSpill)));
                            }
                        }
                    }
                }

                // Also runs on a move even if MaxSizeGB is untouched, because the group's
                // reservation must fit in the new parent.
                if (changedProperties.Contains("MaxSizeGB") || movingGroup)
                {
                    if (backupGroup.GroupType == GroupType.Root)
                    {
                        return BadRequest(GetModelStateError("MaxSizeGB",
                            "The MaxSize of the Root Collection cannot be changed"));
                    }

                    if (!changeOfParent)
                    {
                        parentGroup = await BackupGroups.SingleOrDefaultAsync(g => g.Id == (int)backupGroup.ParentId &&
                                                                                 g.GroupType != (int)GroupType.Group);
                        changeOfParent = true;
                    }

                    //If the ParentGroup is not found, it means that an Admin Collection is the Parent
                    if (parentGroup == null)
                    {
                        // As in the OverSpill block, a missing non-Group parent is retried as an
                        // admin group.
                        parentGroup = await GetAdminBackupGroupAsync((int)backupGroup.ParentId);
                        if (parentGroup == null)
                        {
                            return BadRequest("The Parent Collection is no longer valid. Unable to proceed");
                        }
                    }

                    //Check the Free Space SQL function for the current Group
                    if (backupGroup.MaxSizeGB == -1)
                    {
                        // -1 is accepted as another spelling of 0, which the error below calls
                        // unlimited. Only the DTO is changed; the patch still holds -1.
                        backupGroup.MaxSizeGB = 0;
                    }

                    // After the -1 case is normalised, any remaining negative value is refused.
                    if (backupGroup.MaxSizeGB < 0)
                    {
                        return BadRequest(GetModelStateError("MaxSizeGB",
                            "MaxSize has an invalid value.  It must be a positive number or 0 (unlimited)"));
                    }

                    // allocatedGB starts as the space the group already uses, which is what an
                    // unlimited (0) group needs from its parent.
                    var allocatedGB = GroupManager.GetUsedSpaceInGroupGB(bGroup.Id);

                    // With a positive limit, the limit itself becomes the amount reserved from the
                    // parent. First, current usage must fit inside it and the per-account default
                    // must not exceed it. Example: MaxSize 10 with 12 GB used is refused; MaxSize
                    // 10 with DefaultLimitMB 20000 is refused because 20000 > 10240.
                    if (backupGroup.MaxSizeGB > 0)
                    {
                        if (allocatedGB > backupGroup.MaxSizeGB)
                        {
                            return BadRequest(GetModelStateError("MaxSizeGB",
                                "The MaxSize cannot be set to {0} GB; at least {1} GB is required".FormatWith(
                                    backupGroup.MaxSizeGB,
                                    allocatedGB)));
                        }

                        //Check that the DefaultLimitMB is not going to exceed the MaxSize
                        if (backupGroup.DefaultLimitMB > backupGroup.MaxSizeGB * 1024)
                        {
                            return BadRequest(GetModelStateError("MaxSizeGB",
                                "The DefaultLimitMB of {0} MB must not exceed the maximum size of {1} MB ({2} GB)"
                                    .FormatWith(backupGroup.DefaultLimitMB, backupGroup.MaxSizeGB * 1024,
                                        backupGroup.MaxSizeGB)));
                        }

                        allocatedGB = backupGroup.MaxSizeGB;
                    }

                    //Now check the parentGroup for available free space
                    var freeSpaceInParentGB = GroupManager.GetFreeSpaceInGroupGB(parentGroup.Id);

                    //If we're adding more space to the parent, add the original reserved value to the free space
                    if ((int)freeSpaceInParentGB != int.MaxValue) //Indicates unlimited, no check needed
                    {
                        if (!movingGroup) //If we're not moving the group, include the old MaxSize in the check
                            freeSpaceInParentGB += (int)changeMap["MaxSizeGB"];

                        // Example without a move: parent free 50 GB, old MaxSize 100, new 120
                        // gives 150 available, so 120 passes. On a move, the target's free space
                        // is used as returned.
                        if (allocatedGB > freeSpaceInParentGB)
                        {
                            // The error goes to MaxSizeGB when the size was patched, otherwise to
                            // ParentId with the shortfall; e.g. 30 GB needed with 25 free reports
                            // 5 GB more.
                            if (changedProperties.Contains("MaxSizeGB"))
                            {
                                return BadRequest(GetModelStateError("MaxSizeGB",
                                    "The MaxSize is restricted by the free space in the parent Collection.  It cannot be greater than {0} GB"
                                        .FormatWith(freeSpaceInParentGB)));
                            }
                            else
                            {
                                return BadRequest(GetModelStateError("ParentId",
                                    "There is not enough free space in the target Collection. An additional {0} GB is required"
                                        .FormatWith(allocatedGB - freeSpaceInParentGB)));
                            }
                        }
                    }
                }


                // For Root, only the global ceiling of ASGlobals.MaxAllocationGB * 1024 MB
                // applies. For other groups, negative values are refused, and so is anything over
                // MaxSizeGB * 1024 when MaxSizeGB is positive, e.g. 2048 MB for MaxSize 2. A
                // MaxSize of 0 leaves only the non-negative rule.
                if (changedProperties.Contains("DefaultLimitMB"))
                {
                    if (backupGroup.GroupType == GroupType.Root)
                    {
                        if (backupGroup.DefaultLimitMB > ASGlobals.MaxAllocationGB * 1024)
                        {
                            return BadRequest(GetModelStateError("DefaultLimitMB",
                                "DefaultLimitMB must be greater than 0 but not exceed the maximum allocation size of {0} MB ({1} GB)"
                                    .FormatWith(ASGlobals.MaxAllocationGB * 1024, ASGlobals.MaxAllocationGB)));
                        }
                    }
                    else if (backupGroup.DefaultLimitMB < 0 ||
                             backupGroup.MaxSizeGB > 0 && backupGroup.DefaultLimitMB > backupGroup.MaxSizeGB * 1024)
                    {
                        string errorMessage = "DefaultLimitMB must be greater than 0";
                        if (backupGroup.MaxSizeGB > 0)
                        {
                            errorMessage += " but not exceed the maximum size of {0} MB ({1} GB)".FormatWith(
                                backupGroup.MaxSizeGB * 1024, backupGroup.MaxSizeGB);
                        }

                        return BadRequest(GetModelStateError("DefaultLimitMB", errorMessage));
                    }
                }


                //Check BackupServer and StoragePool - they are mutually exclusive
                if (changedProperties.Contains("BackupServerId") || changedProperties.Contains("StoragePoolId"))
                {
                    // Exactly one of BackupServerId and StoragePoolId must be set after patching.
                    // Both merged values are checked, so patching either one revalidates the pair.
                    if (backupGroup.BackupServerId is null)
                    {
                        if (backupGroup.StoragePoolId is null)
                        {
                            return BadRequest(
                                GetModelStateError("StoragePoolId",
                                    "The Group must have either a Backup Server or Storage Pool assigned for Account allocation"));
                        }

                        //Check that the StoragePool provided exists and is not deleted
                        var hasValidStoragePool = await _context.StoragePool.AnyAsync(p =>
                            p.Id == backupGroup.StoragePoolId.Value);

                        if (!hasValidStoragePool)
                        {
                            return BadRequest(GetModelStateError("StoragePoolId", "Please specify a valid Storage Pool"));
                        }

                        // Existence alone is not enough: the pool must also be among those the
                        // database function returns for this group.
                        var validStoragePools = _context.GetStoragePoolsForGroupFunc(bGroup.Id);
                        if (!validStoragePools.Any(item => item.Id == backupGroup.StoragePoolId.Value))
                        {
                            return BadRequest(GetModelStateError("StoragePoolId",
                                "The Storage Pool specified is not available to this group"));
                        }
                    }

                    //Check BackupServer is valid
                    if (backupGroup.BackupServerId is not null)
                    {
                        // Both being set is refused, which together with the branch above enforces
                        // exactly one.
                        if (backupGroup.StoragePoolId is not null)
                        {
                            return BadRequest(GetModelStateError("BackupServerId",
                                "The Group cannot have both a Backup Server and a Storage Pool assigned for Account allocation"));
                        }

                        // The server must be an undeleted storage server.
                        var hasValidBackupServer = await _context.BackupServer.AnyAsync(s =>
                            s.Id == backupGroup.BackupServerId.Value && s.Deleted == false &&
                            s.ServerTypeId == ServerTypes.AccountServer);

                        if (!hasValidBackupServer)
                        {
                            return BadRequest(GetModelStateError("BackupServerId",
                                "Please specify a valid Backup Server"));
                        }

                        // Joins the server's own StoragePoolId to the pools available to this
                        // group; no match means the server sits on a pool the group may not use.
                        var storagePoolForBackupServer = await _context.BackupServer
                            .Where(bs => bs.Id == backupGroup.BackupServerId)
                            .Join(_context.GetStoragePoolsForGroupFunc(bGroup.Id),
                                bs => bs.StoragePoolId,
                                collection => collection.Id,
                                (bs, collection) => collection)
                            .SingleOrDefaultAsync();

                        if (storagePoolForBackupServer is null)
                        {
                            return BadRequest(GetModelStateError("BackupServerId",
                                "The BackupServer specified is not available to this group"));
                        }
                    }
                }

                // At least one rollup setting is being altered.  We need to this to ensure
                // that data integrity is maintained when data is improperly specified
                if (changedProperties.Contains("RollupMonthly") || changedProperties.Contains("RollupWindowMin"))
                {
                    // Window bounds are required only when RollupMonthly is false. The ordering
                    // test below is a lifted nullable comparison, so it passes whenever either
                    // bound is null; e.g. min 3 with max 2 fails, while min 3 with max null
                    // passes.
                    if (!backupGroup.RollupMonthly && backupGroup.RollupWindowMin == null)
                    {
                        return BadRequest(GetModelStateError("RollupWindowMin",
                            "RollupWindowMin cannot be null when a Rollup window is specified (RollupMonthly=false)"));
                    }

                    if (backupGroup.RollupWindowMin >= backupGroup.RollupWindowMax)
                    {
                        return BadRequest(GetModelStateError("RollupWindowMin",
                            "RollupWindowMin must be less than RollupWindowMax"));
                    }
                }

                // Mirrors the block above for RollupWindowMax, so a patch touching RollupMonthly
                // alone runs both checks.
                if (changedProperties.Contains("RollupMonthly") || changedProperties.Contains("RollupWindowMax"))
                {
                    if (!backupGroup.RollupMonthly && backupGroup.RollupWindowMax == null)
                    {
                        return BadRequest(GetModelStateError("RollupWindowMax",
                            "RollupWindowMax cannot be null when a Rollup window is specified (RollupMonthly=false)"));
                    }

                    if (backupGroup.RollupWindowMin >= backupGroup.RollupWindowMax)
                    {
                        return BadRequest(GetModelStateError("RollupWindowMax",
                            "RollupWindowMin must be less than RollupWindowMax"));
                    }
                }

                // Checked only when the threshold is in the patch; the ceiling is
                // Extensions.MaxByteArrayLength.
                if (changedProperties.Contains("SmallFileThreshold") &&
                    backupGroup.SmallFileThreshold > Extensions.MaxByteArrayLength)
                {
                    return BadRequest(GetModelStateError("SmallFileThreshold",
                        "SmallFileThreshold is restricted to a maximum of {0} bytes".FormatWith(Extensions
                            .MaxByteArrayLength)));
                }

                // Null clears the value and skips parsing. Otherwise the value must parse as
                // System.Version, i.e. two to four dotted numeric parts; the parsed value is not
                // kept.
                if (changedProperties.Contains("ClientMaxVersion") && backupGroup.ClientMaxVersion != null)
                {
                    if (!Version.TryParse(backupGroup.ClientMaxVersion, out var clientMaxVersion))
                    {
                        return BadRequest(
                            "ClientMaxVersion is not a valid version number");
                    }
                }

                //auditing automagically supports changes to more than 1 column. we just need to do this
                //before we dup the group information down to AccountV2
                var dbGroup = await _context.BackupGroup.SingleOrDefaultAsync(g => g.Id == bGroup.Id);
                // The entity written below is loaded from _context.BackupGroup, separately from
                // the bGroup snapshot used for validation; if it is gone by now, the request
                // returns NotFound.
                if (dbGroup == null)
                {
                    return NotFound();
                }

                // Every field is copied from the DTO, changed or not, except ParentId and
                // GroupType. ParentId is set only after the move procedure returns, and GroupType
                // cannot change.
                dbGroup.Name = backupGroup.Name;
                dbGroup.GroupKey = backupGroup.GroupKey;
                dbGroup.MaxSize = backupGroup.MaxSizeGB;
                dbGroup.OverSpill = backupGroup.OverSpill;

                // DisableDate follows the transition. A newly disabled group gets the current UTC
                // time, otherwise a DisableDate from the patch wins, and re-enabling clears it. A
                // group that stays disabled or enabled keeps its date unless one is patched.
                if (backupGroup.Disabled && !dbGroup.Disabled)
                    dbGroup.DisableDate = DateTime.UtcNow;
                else if (backupGroup.DisableDate is not null)
                    dbGroup.DisableDate = backupGroup.DisableDate;
                else if (!backupGroup.Disabled && dbGroup.Disabled)
                    dbGroup.DisableDate = null;

                dbGroup.Disabled = backupGroup.Disabled;
                dbGroup.DefaultLimit = backupGroup.DefaultLimitMB;
                dbGroup.SisBehaviour = (int?)backupGroup.SisBehaviour;
                dbGroup.BackupServerId = backupGroup.BackupServerId;
                dbGroup.StoragePoolId = backupGroup.StoragePoolId;
                dbGroup.SmallFileThreshold = backupGroup.SmallFileThreshold;
                dbGroup.NotifyType = (int?)backupGroup.NotifyType;
                dbGroup.RollupWindowMin = backupGroup.RollupWindowMin;
                dbGroup.RollupWindowMax = backupGroup.RollupWindowMax;
                dbGroup.RollupMonthly = backupGroup.RollupMonthly;
                dbGroup.RollupCount = backupGroup.RollupCount;
                dbGroup.RollupCountOnMirror = backupGroup.RollupCountOnMirror;
                dbGroup.AccountManager = backupGroup.AccountManager;
                dbGroup.MirroringEnabled = backupGroup.MirroringEnabled;
                dbGroup.RestoreFromMirrorEnabled = backupGroup.RestoreFromMirrorEnabled;
                dbGroup.AutoUpdate = (int?)backupGroup.AutoUpdate;
                dbGroup.HSMEnabled = backupGroup.HsmEnabled;
                dbGroup.BakReferEnabled = backupGroup.BakReferEnabled;
                dbGroup.NotificationEmails = backupGroup.NotificationEmails;
                dbGroup.NotificationEmailsSender = backupGroup.NotificationEmailsSender;
                dbGroup.NotifyMessage1 = backupGroup.NotifyMessage1;
                dbGroup.NotifyMessage2 = backupGroup.NotifyMessage2;
                dbGroup.NotifyMessage3 = backupGroup.NotifyMessage3;
                dbGroup.ExternalRef = backupGroup.ExternalRef;
                dbGroup.ClientMaxVersion = backupGroup.ClientMaxVersion;
                dbGroup.MirrorPriority = backupGroup.MirrorPriority;
                dbGroup.ProductId = backupGroup.ProductId;
                dbGroup.LevelId = backupGroup.LevelId;

                bool dataWasModified = false;
                // An audit row is written for each patched property whose boxed old and new values
                // differ by Equals; null counts as a change only when the other side is non-null.
                // New values come from the patch, so adjustments made later on backupGroup are not
                // seen; e.g. MaxSizeGB -1 is audited as -1 while 0 is stored. ParentId is the
                // exception, since it was written back into the patch.
                foreach (string name in patch.GetChangedPropertyNames())
                {
                    patch.TryGetPropertyValue(name, out var newValue);
                    var oldValue = changeMap[name];
                    if (oldValue != null && !oldValue.Equals(newValue) || oldValue == null && newValue != null)
                    {
                        AuditBackupGroup(bGroup.Id, name, oldValue?.ToString(), newValue?.ToString(), now);
                        dataWasModified = true;
                    }
                }

                // If nothing actually differs, the request ends with 204 before SaveChangesAsync
                // and without Commit, so the copied fields are not written.
                if (!dataWasModified)
                {
                    Logger.Debug(
                        "Backup Group {0} was not updated because there were no changes to commit".FormatWith(dbGroup
                            .Name));
                    return StatusCode(HttpStatusCode.NoContent);
                }

                // The modification stamp reuses the timestamp taken before validation, the same
                // one passed to the audit rows.
                dbGroup.ModifiedOn = now;
                dbGroup.ModifiedBy = Thread.CurrentPrincipal.Identity.Name;
                await _context.SaveChangesAsync();

                //get groups out of a Collection
                if (movingGroup)
                {
                    // The move procedure runs after the field changes are saved, still inside the
                    // transaction. ParentId is set on the entity only once the procedure returns
                    // without error.
                    var groupIdParam = new SqlParameter("@groupId",bGroup.Id);
                    var targetGroupIdParam = new SqlParameter("@targetGroupId", (int)backupGroup.ParentId);

                    try
                    {
                        await _context.Database.ExecuteSqlCommandAsync(
                            "EXEC MoveBackupGroup @groupId, @targetGroupId",
                            groupIdParam, targetGroupIdParam);

                        dbGroup.ParentId = backupGroup.ParentId;
                        // A second save records the new ParentId once the procedure has moved the
                        // group.
                        _context.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        // Rolled back here: after the procedure's error the MySQL connection no longer knows it is in
                        // the transaction, and disposing the transaction does not roll it back.
                        transaction.Rollback();
                        return BadRequest(GetModelStateError("ParentId", ex.Message));
                    }
                }

                // Commit is reached only after every check, the save and any move have succeeded.
                transaction.Commit();
                // The account settings refresh is queued only after the commit, so a rolled-back
                // update never queues it.
                Logger.Info("Backup Group {0} has been updated", dbGroup.Name);

                //Queue the background update of account settings the same as SS.
                ConcurrentAccountSettingsUpdater.QueueUpdateAllAccountSettingsForGroupOnSS(dbGroup.Id, true);
            }
            catch(Exception e)
            {
#pragma warning disable 4014
                // Any exception not handled above, including one from a database call or a cast,
                // rolls back and returns its message as a 400.
                transaction.Rollback();
                return BadRequest(e.Message);    
#pragma warning restore 4014
            }

            // Reached only after a successful commit; the no-change path returns the same 204
            // earlier.
            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
