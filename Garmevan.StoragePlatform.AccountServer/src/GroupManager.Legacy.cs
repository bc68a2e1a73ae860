/*
 * Serves the console's older calls over the same database. It maps groups to and from the
 * GroupInfo, GroupPermissions, AuditTrail and plugin contracts, and it moves accounts between
 * groups. Writes reuse the shared helpers of the main part of the class. GetGroup loads the group,
 * Set applies and audits a change, AddPlugins and RemovePlugins shift licences, and Audit stages
 * audit rows that the next SaveChanges writes. Reads go through ToGroupInfo, which adds the parent
 * name and the live account count to each group.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The members of the group manager that the XML-RPC service of the console calls (GroupInfo and the other data contracts).</summary>
    public partial class GroupManager
    {
        /// <summary>The start of the names of the group fields that record the group's certificates (RecordGroupKeys).</summary>
        public const string GroupKeyFieldPrefix = "GroupKey.";

        /// <inheritdoc />
        public int AddGroupInfo(GroupInfo groupInfo, string groupPassword)
        {
            // Runs the same name checks as a rename, so an empty, padded, over-long name or one
            // with a separator character is refused before any database work.
            if (!IsGroupNameValid(groupInfo.name, out var message, "group"))
            {
                throw new ArgumentException(message);
            }

            var callContext = Globals.ExistingCallContext;
            // Without a parent name, the group goes under the caller's own collection, or under
            // the root when the caller has none or there is no call context.
            var parentId = string.IsNullOrEmpty(groupInfo.parentGroup)
                ? callContext?.AdminBackupGroup ?? legacyMapper.RootGroupId
                : legacyMapper.GetValidGroupId(groupInfo.parentGroup);
            // Names must be unique only among the live children of one parent, so two groups of
            // the same name can exist under different parents.
            if (db.BackupGroup.Any(g => g.ParentId == parentId && g.Name == groupInfo.name && !g.Deleted))
            {
                throw new ArgumentException("A group with the name " + groupInfo.name + " already exists");
            }

            var now = DateTime.UtcNow;
            var group = db.BackupGroup.Add(new BackupGroups
            {
                Name = groupInfo.name,
                GroupType = (int)(groupInfo.adminGroup ? GroupType.Collection : GroupType.Group),
                ParentId = parentId,
                GroupKey = groupInfo.createKey,
                MaxUsers = groupInfo.maxUsers,
                MaxSize = groupInfo.maxSize,
                DefaultLimit = groupInfo.defaultLimit,
                Disabled = groupInfo.disabled,
                Demo = groupInfo.demo,
                NotificationEmails = groupInfo.notificationEmails,
                GroupMessage = groupInfo.groupMessage,
                AdvertURL = groupInfo.advertUrl,
                GroupGuid = Guid.NewGuid(),
                CreatedOn = now,
                ModifiedOn = now,
                ModifiedBy = callContext?.UserName,
            });
            // This first save assigns the new group its database Id, which the audit row below
            // needs. The second save writes that audit row.
            db.SaveChanges();
            Audit(group.Id, "Created", null, null);
            db.SaveChanges();
            // The mapper caches group names and ids, so it must be cleared or it would not resolve
            // the new group.
            legacyMapper.ClearGroupCache();
            logger.Info("Backup Group '{0}' has been added", groupInfo.name);
            return group.Id;
        }

        /// <inheritdoc />
        public string[] GetGroupsForUserLegacy(int userId)
        {
            return db.BackupGroup.Where(g => !g.Deleted && g.ParentId != null).OrderBy(g => g.Name).Select(g => g.Name).ToArray();
        }

        /// <inheritdoc />
        public GroupInfo[] GetGroupInfo(int[] groupIds)
        {
            var ids = groupIds.ToList(); // a list: EF6 cannot translate the span Contains that an array binds to
            // Ids that match no group or a deleted group are left out. The result follows
            // ToGroupInfo's order by name, not the order of groupIds.
            return ToGroupInfo(db.BackupGroup.Where(g => ids.Contains(g.Id) && !g.Deleted));
        }

        /// <inheritdoc />
        public GroupInfo[] GetRootGroupsInfoForUser(CallContext callContext)
        {
            // Returns every group VisibleGroups grants the user, not only top-level ones. A
            // missing UserId is looked up as 0.
            return ToGroupInfo(VisibleGroups(callContext.UserId ?? 0));
        }

        /// <inheritdoc />
        public GroupInfo[] GetGroupsInfoForUser(int groupId, CallContext callContext)
        {
            // Any kind of administrator sees all live groups here. Other users see only the groups
            // VisibleGroups allows. Either way, only the direct children of groupId are kept.
            var groups = callContext.Admin || callContext.ReadOnlyAdmin || callContext.GroupAdmin
                ? db.BackupGroup.Where(g => !g.Deleted)
                : VisibleGroups(callContext.UserId ?? 0);
            return ToGroupInfo(groups.Where(g => g.ParentId == groupId));
        }

        /// <inheritdoc />
        public GroupInfo GetSettings(int groupId)
        {
            // ToGroupInfo returns an empty array for a missing or deleted group, so FirstOrDefault
            // gives null and the call throws.
            return ToGroupInfo(db.BackupGroup.Where(g => g.Id == groupId && !g.Deleted)).FirstOrDefault()
                   ?? throw new ArgumentException("The group " + groupId + " does not exist");
        }

        /// <inheritdoc />
        public void SetGroupInfo(int groupId, GroupInfo groupInfo)
        {
            // A deleted or missing group throws here, before any field is compared.
            var group = GetGroup(groupId);
            // A null name or createKey means "leave unchanged". Every other field is always
            // compared, so a null NotificationEmails, GroupMessage or AdvertURL clears the stored
            // value.
            if (groupInfo.name != null && groupInfo.name != group.Name)
            {
                RenameGroup(groupId, groupInfo.name);
            }

            // Only fields that differ are written, and each goes through its own Set, which means
            // its own audit row and its own save. A failure midway leaves the earlier fields
            // already changed.
            if (group.MaxUsers != groupInfo.maxUsers) Set(group, "MaxUsers", group.MaxUsers, groupInfo.maxUsers, () => group.MaxUsers = groupInfo.maxUsers);
            // The size goes through SetMaximumSpace, so the same used-space and parent free-space
            // checks apply as for a direct change of the limit.
            if (group.MaxSize != groupInfo.maxSize) SetMaximumSpace(groupId, groupInfo.maxSize);
            if (group.DefaultLimit != groupInfo.defaultLimit) Set(group, "DefaultLimit", group.DefaultLimit, groupInfo.defaultLimit, () => group.DefaultLimit = groupInfo.defaultLimit);
            if (group.Disabled != groupInfo.disabled) Set(group, "Disabled", group.Disabled, groupInfo.disabled, () => group.Disabled = groupInfo.disabled);
            if (group.Demo != groupInfo.demo) Set(group, "Demo", group.Demo, groupInfo.demo, () => group.Demo = groupInfo.demo);
            // The key is audited with placeholder values, so neither the old nor the new key
            // reaches the audit table.
            if (groupInfo.createKey != null && group.GroupKey != groupInfo.createKey) Set(group, "GroupKey", "<Hidden>", "<Hidden>", () => group.GroupKey = groupInfo.createKey);
            if (group.NotificationEmails != groupInfo.notificationEmails) Set(group, "NotificationEmails", group.NotificationEmails, groupInfo.notificationEmails, () => group.NotificationEmails = groupInfo.notificationEmails);
            if (group.GroupMessage != groupInfo.groupMessage) Set(group, "GroupMessage", group.GroupMessage, groupInfo.groupMessage, () => group.GroupMessage = groupInfo.groupMessage);
            if (group.AdvertURL != groupInfo.advertUrl) Set(group, "AdvertURL", group.AdvertURL, groupInfo.advertUrl, () => group.AdvertURL = groupInfo.advertUrl);
        }

        /// <inheritdoc />
        public GroupPermissions[] GetGroupPermissions(string[] groupNames)
        {
            // Resolves and queries each name on its own, and the result keeps the order of
            // groupNames. Within a group, permissions are sorted by user name, and deleted users
            // are left out.
            return groupNames.Select(name =>
            {
                var groupId = legacyMapper.GetValidGroupId(name);
                var permissions = (from ur in db.AccessUserRoles
                                   join u in db.AccessUser on ur.AccessUserId equals u.Id
                                   join r in db.AccessRoles on ur.AccessRoleId equals r.Id
                                   where ur.BackupGroupId == groupId && !u.Deleted
                                   orderby u.Name
                                   select new { u.Name, Role = r.Name }).ToList();
                return new GroupPermissions
                {
                    groupName = name,
                    permissions = permissions.Select(p => new Permission2 { userName = p.Name, roleName = p.Role }).ToArray()
                };
            }).ToArray();
        }

        /// <inheritdoc />
        public void ModifyPermissions(int[] groupIds, Permission2[] permissions)
        {
            foreach (var permission in permissions)
            {
                // A missing user or role throws before the single SaveChanges at the end, so none
                // of this call's changes are written.
                var user = db.AccessUser.FirstOrDefault(u => u.Name == permission.userName && !u.Deleted) ?? throw new ArgumentException("The user " + permission.userName + " does not exist");
                var role = db.AccessRoles.FirstOrDefault(r => r.Name == permission.roleName) ?? throw new ArgumentException("The role " + permission.roleName + " does not exist");
                foreach (var groupId in groupIds)
                {
                    var existing = db.AccessUserRoles.FirstOrDefault(ur => ur.AccessUserId == user.Id && ur.AccessRoleId == role.Id && ur.BackupGroupId == groupId);
                    // Removing a grant that is absent, or adding one that already exists, does
                    // nothing and leaves no audit row. This makes a repeated call harmless.
                    if (permission.remove && existing != null)
                    {
                        db.AccessUserRoles.Remove(existing);
                        // The pair is recorded as "user:role": as the old value for a removal and
                        // as the new value for a grant.
                        Audit(groupId, "Permission", user.Name + ":" + role.Name, null);
                    }
                    else if (!permission.remove && existing == null)
                    {
                        db.AccessUserRoles.Add(new AccessUserRoles { AccessUserId = user.Id, AccessRoleId = role.Id, BackupGroupId = groupId });
                        Audit(groupId, "Permission", null, user.Name + ":" + role.Name);
                    }
                }
            }

            db.SaveChanges();
        }

        /// <inheritdoc />
        public NameKeys[] GetAccountKeys(int groupId)
        {
            // The group id is passed as the parameter @p0, not pasted into the SQL. Rows map to
            // AccountKeyRow by matching column names to property names.
            return db.Database.SqlQuery<AccountKeyRow>(
                    "SELECT AccountName, Guid, FixedKey FROM BackupAccount WHERE BackupGroupId = @p0 AND Deleted = 0 ORDER BY AccountName", groupId)
                .ToList()
                .Select(a => new NameKeys { Name = a.AccountName, Guid = a.Guid, Key = a.FixedKey })
                .ToArray();
        }

        /// <inheritdoc />
        public MoveToGroupMessages[] MoveAccountsToGroup(int groupId, int newGroupId, string[] userNames, bool moveLicences)
        {
            var newGroup = GetGroup(newGroupId);
            // The target must be a plain group with a parent. A collection or the root, whose
            // ParentId is null, is refused.
            if (newGroup.GroupType == (int)GroupType.Collection || !newGroup.ParentId.HasValue)
            {
                throw new ArgumentException("Accounts cannot be moved into the collection " + newGroup.Name);
            }

            var messages = new List<MoveToGroupMessages>();
            // Each name gets its own result message. A missing account or a name already taken in
            // the target is reported and skipped, and the remaining names are still processed.
            foreach (var userName in userNames)
            {
                var account = db.BackupAccount.FirstOrDefault(a => a.BackupGroupId == groupId && a.AccountName == userName && !a.Deleted);
                if (account == null)
                {
                    messages.Add(new MoveToGroupMessages { userName = userName, moved = false, message = "Account not found" });
                    continue;
                }

                if (db.BackupAccount.Any(a => a.BackupGroupId == newGroupId && a.AccountName == userName && !a.Deleted))
                {
                    messages.Add(new MoveToGroupMessages { userName = userName, moved = false, message = "An account of that name exists in " + newGroup.Name });
                    continue;
                }

                if (moveLicences)
                {
                    // The plugin ids are read into a list first. This finishes the query before
                    // RemovePlugins and AddPlugins run their own queries and saves.
                    foreach (var pluginId in db.BackupAccountPlugin.Where(p => p.BackupAccountId == account.Id).Select(p => p.PluginId).ToList())
                    {
                        // Moves one licence per plugin of the account from the old group to the
                        // new one. If the old group holds fewer than one, RemovePlugins throws and
                        // the whole call ends. Accounts moved before that stay moved. AddPlugins
                        // leaves a target allocation of -1 unchanged.
                        RemovePlugins(groupId, pluginId, 1);
                        AddPlugins(newGroupId, pluginId, 1);
                    }
                }

                account.BackupGroupId = newGroupId;
                account.ModifiedOn = DateTime.UtcNow;
                // The old group id is recorded as the old value and the account name as the new
                // value, on the target group's audit trail.
                Audit(newGroupId, "Account moved in", groupId, account.AccountName);
                // Saving per account makes each successful move durable on its own, before the
                // next name is tried.
                db.SaveChanges();
                messages.Add(new MoveToGroupMessages { userName = userName, moved = true, message = "OK" });
            }

            // Cleared once after the loop so the mapper picks up the accounts' new groups.
            legacyMapper.ClearAccountCache();
            return messages.ToArray();
        }

        /// <inheritdoc />
        public AuditTrail[] GetAuditTrail(DateTime afterDate)
        {
            // Returns entries strictly after afterDate, oldest first. The join brings in the
            // group's name and has no Deleted filter, so entries of deleted groups are included.
            // The query runs first and the rows are mapped to AuditTrail in memory.
            return (from a in db.AuditBackupGroup
                    join g in db.BackupGroup on a.BackupGroupId equals g.Id
                    where a.LogDateTime > afterDate
                    orderby a.LogDateTime
                    select new { g.Name, a.LogDateTime, a.Action, a.OldValue, a.NewValue, a.RPCUser, a.RPCIP }).ToList()
                .Select(a => new AuditTrail { name = a.Name, logDateTime = a.LogDateTime, action = a.Action, oldValue = a.OldValue, newValue = a.NewValue, rpcUser = a.RPCUser, rpcIp = a.RPCIP })
                .ToArray();
        }

        /// <inheritdoc />
        public LegacyPluginInfo[] GetAdminGroupPluginInfo(int groupId) => GetPluginInformation(groupId);

        /// <inheritdoc />
        public LegacyPluginInfo[] GetPluginInformation(int groupId)
        {
            // Read untracked from the allocation view. A null Used count becomes 0 in the
            // contract.
            return db.PluginGroupAllocation.AsNoTracking().Where(p => p.GroupId == groupId).ToList()
                .Select(p => new LegacyPluginInfo { constant = p.LicenceNr, name = p.ShortName, description = p.Description, allocated = p.Allocated, used = p.Used ?? 0 })
                .ToArray();
        }

        /// <inheritdoc />
        public List<Models.StoragePools> GetStoragePoolsForGroup(int groupId)
        {
            var group = GetGroup(groupId);
            // Collects the pools linked to the group and, when the group has one, its own
            // StoragePoolId. The Contains query returns each pool once, even if an id appears in
            // both.
            var poolIds = db.BackupGroupStoragePools.Where(p => p.BackupGroupId == groupId).Select(p => p.StoragePoolId).ToList();
            if (group.StoragePoolId.HasValue)
            {
                poolIds.Add(group.StoragePoolId.Value);
            }

            return db.StoragePool.Where(p => poolIds.Contains(p.Id)).ToList();
        }

        /// <inheritdoc />
        public async Task RecordGroupKeys(BackupGroupView backupGroup, X509Certificate2 cert)
        {
            // One field per certificate: the prefix followed by the thumbprint is the field's
            // name.
            var name = GroupKeyFieldPrefix + cert.Thumbprint;
            var field = await db.BackupGroupField.FirstOrDefaultAsync(f => f.BackupGroupId == backupGroup.Id && f.FieldName == name);
            // A certificate already recorded for this group is not stored again. This makes the
            // call safe to repeat for the same certificate.
            if (field != null)
            {
                return;
            }

            // Stores the certificate's DER bytes as base64 text in the field's value.
            db.BackupGroupField.Add(new BackupGroupFields { BackupGroupId = backupGroup.Id, FieldName = name, FieldValue = Convert.ToBase64String(cert.RawData) });
            await db.SaveChangesAsync();
            logger.Info("Key {0} of group {1} recorded", cert.Thumbprint, backupGroup.Name);
        }

        /// <summary>A row of the account keys (GetAccountKeys).</summary>
        private class AccountKeyRow
        {
            /// <summary>
            /// The three properties take their values from the columns of the same names in
            /// GetAccountKeys' query.
            /// </summary>
            public string AccountName { get; set; }

            public string Guid { get; set; }

            public string FixedKey { get; set; }
        }

        /// <summary>
        /// Builds the contracts in one query, ordered by group name. Turns collection type into
        /// adminGroup and adds the parent's name and the number of live accounts.
        /// </summary>
        private GroupInfo[] ToGroupInfo(IQueryable<BackupGroups> groups)
        {
            var list = (from g in groups
                        join p in db.BackupGroup on g.ParentId equals p.Id into parents
                        from p in parents.DefaultIfEmpty()
                        orderby g.Name
                        select new { Group = g, ParentName = p.Name, Accounts = db.BackupAccount.Count(a => a.BackupGroupId == g.Id && !a.Deleted) }).ToList();
            return list.Select(x => new GroupInfo
            {
                id = x.Group.Id,
                name = x.Group.Name,
                parentGroup = x.ParentName,
                adminGroup = x.Group.GroupType == (int)GroupType.Collection,
                createKey = x.Group.GroupKey,
                maxUsers = x.Group.MaxUsers,
                maxSize = x.Group.MaxSize,
                defaultLimit = x.Group.DefaultLimit,
                disabled = x.Group.Disabled,
                demo = x.Group.Demo,
                accounts = x.Accounts,
                notificationEmails = x.Group.NotificationEmails,
                groupMessage = x.Group.GroupMessage,
                advertUrl = x.Group.AdvertURL,
            }).ToArray();
        }
    }
}
