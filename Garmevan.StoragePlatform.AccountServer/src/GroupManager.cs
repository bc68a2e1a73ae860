/*
 * Manages the groups and collections in a tree linked by ParentId. It validates names, works out
 * storage use and free space, shifts licences, sets limits, moves, renames and soft-deletes
 * groups, handles group and search certificates, and decides which groups a console user sees.
 * Space figures come from one load of the size view per call, followed by recursion over the
 * parent links in memory. Most field changes go through Set, which applies the change, stamps
 * ModifiedBy and ModifiedOn, stages an audit row and saves in one step. Changes to names or the
 * tree then clear the legacy mapper's group cache.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

using NLog;

using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Backup groups and collections over the account server's database: names, storage limits and free space, licence
    /// allocations, certificates, and the groups a console user sees. Changes are audited (AuditBackupGroup) with the
    /// caller of the request.
    /// </summary>
    public partial class GroupManager : IGroupManager
    {
        /// <summary>Characters a group name may not hold: they separate paths, groups and accounts.</summary>
        public static readonly char[] InvalidNameCharacters = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>Longest group name.</summary>
        public const int MaxNameLength = 128;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;
        /// <summary>
        /// Resolves group names and ids, gives the root group's id, reads collection certificates,
        /// and holds the caches the manager clears after changes.
        /// </summary>
        private readonly ILegacyMapper legacyMapper;

        /// <summary>Creates the manager over the database.</summary>
        public GroupManager(StoragePlatformEntities db, ILegacyMapper legacyMapper)
        {
            this.db = db;
            this.legacyMapper = legacyMapper;
        }

        /// <inheritdoc />
        public bool IsGroupNameValid(string name, out string message, string nameType)
        {
            // Only the first failing check sets the message. For example, a name that is both
            // padded and too long gets only the padding message.
            message = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                message = "The " + nameType + " name may not be empty";
            }
            else if (name.Trim() != name)
            {
                message = "The " + nameType + " name may not begin or end with spaces";
            }
            else if (name.Length > MaxNameLength)
            {
                message = "The " + nameType + " name may not be longer than " + MaxNameLength + " characters";
            }
            else if (name.IndexOfAny(InvalidNameCharacters) >= 0)
            {
                // Reports the first forbidden character in the name. For example, "a/b:c" reports
                // '/'.
                message = "The " + nameType + " name contains an invalid character, the following character is not allowed: " + name[name.IndexOfAny(InvalidNameCharacters)];
            }

            return message == null;
        }

        /// <inheritdoc />
        public double GetUsedSpaceGB(int groupId)
        {
            // Loads the sizes of all live groups once, so the recursion in UsedGB runs in memory
            // without further queries.
            var groups = LoadSizes();
            return UsedGB(groupId, groups);
        }

        /// <inheritdoc />
        public double GetUsedSpaceInGroupGB(int groupId) => GetUsedSpaceGB(groupId);

        /// <inheritdoc />
        public double GetFreeSpaceGB(int groupId)
        {
            var groups = LoadSizes();
            return FreeGB(groupId, groups);
        }

        /// <inheritdoc />
        public double GetFreeSpaceInGroupGB(int groupId) => GetFreeSpaceGB(groupId);

        /// <inheritdoc />
        public int GetTotalGroupAllocGB(int groupId)
        {
            var groups = LoadSizes();
            // Only live groups are in the loaded sizes, so a deleted id throws here.
            var group = groups.FirstOrDefault(g => g.Id == groupId) ?? throw new ArgumentException("The group " + groupId + " does not exist");
            if (group.MaxSize > 0)
            {
                // A group with its own limit has exactly that as its allocation.
                return (int)group.MaxSize;
            }

            // An unlimited group may grow by the free space of its parent, or by its own free
            // space if it is the root. For example, 30 GB used plus 70 GB free in the parent gives
            // 100.
            var free = group.ParentId.HasValue ? FreeGB(group.ParentId.Value, groups) : FreeGB(groupId, groups);
            // When FreeGB returns the unlimited value int.MaxValue, the result is int.MaxValue.
            // Otherwise the sum is capped at int.MaxValue so the cast cannot overflow.
            return free >= int.MaxValue ? int.MaxValue : (int)Math.Min(int.MaxValue, UsedGB(groupId, groups) + free);
        }

        /// <inheritdoc />
        public bool HasLicenceForPluginNr(int groupId, int pluginNr)
        {
            // The nearest group on the path up that has a row for the licence decides. For
            // example, a row of 0 on the group itself denies the licence even if the parent
            // allocates 5. Any non-zero value, including -1, grants it.
            int? id = groupId;
            while (id.HasValue)
            {
                var current = id.Value;
                var allocated = (from gp in db.BackupGroupPlugin
                                 join p in db.Plugin on gp.PluginId equals p.Id
                                 where gp.BackupGroupId == current && p.LicenceNr == pluginNr
                                 select (int?)gp.Allocated).FirstOrDefault();
                if (allocated.HasValue)
                {
                    return allocated.Value != 0;
                }

                id = db.BackupGroup.Where(g => g.Id == current).Select(g => g.ParentId).FirstOrDefault();
            }

            // Reached when no group up to the root has a row for that licence number.
            return false;
        }

        /// <inheritdoc />
        public void AddPlugins(int groupId, int pluginId, int quantity)
        {
            if (quantity <= 0)
            {
                throw new ArgumentException("The quantity must be greater than 0", nameof(quantity));
            }

            var group = GetGroup(groupId);
            var allocation = db.BackupGroupPlugin.FirstOrDefault(gp => gp.BackupGroupId == groupId && gp.PluginId == pluginId);
            // A group without a row starts from 0.
            var old = allocation?.Allocated ?? 0;
            if (old < 0)
            {
                // -1: the group holds as many as it needs.
                return;
            }

            if (allocation == null)
            {
                allocation = db.BackupGroupPlugin.Add(new BackupGroupPlugins { BackupGroupId = groupId, PluginId = pluginId });
            }

            // For example, 3 allocated plus a quantity of 2 stores 5. The first plugin row of a
            // group starts from 0.
            allocation.Allocated = old + quantity;
            // Audit only stages the row. The SaveChanges below writes it together with the new
            // allocation.
            Audit(group.Id, "Licences " + PluginName(pluginId), old, allocation.Allocated);
            db.SaveChanges();
            logger.Info("{0} licences of {1} added to group {2}", quantity, PluginName(pluginId), group.Name);
        }

        /// <inheritdoc />
        public void RemovePlugins(int groupId, int pluginId, int quantity)
        {
            if (quantity <= 0)
            {
                throw new ArgumentException("The quantity must be greater than 0", nameof(quantity));
            }

            var group = GetGroup(groupId);
            var allocation = db.BackupGroupPlugin.FirstOrDefault(gp => gp.BackupGroupId == groupId && gp.PluginId == pluginId);
            // The group must hold at least the quantity. For example, it may remove 2 of 5,
            // leaving 3, but not 6 of 5.
            if (allocation == null || allocation.Allocated < quantity)
            {
                throw new ArgumentException("The group " + group.Name + " holds fewer than " + quantity + " licences of " + PluginName(pluginId));
            }

            var old = allocation.Allocated;
            allocation.Allocated = old - quantity;
            Audit(group.Id, "Licences " + PluginName(pluginId), old, allocation.Allocated);
            db.SaveChanges();
            logger.Info("{0} licences of {1} removed from group {2}", quantity, PluginName(pluginId), group.Name);
        }

        /// <inheritdoc />
        public bool IsAdminGroup(int groupId)
        {
            // A missing or deleted group gives the default GroupType value from FirstOrDefault.
            return db.BackupGroup.Where(g => g.Id == groupId && !g.Deleted).Select(g => g.GroupType).FirstOrDefault() == (int)GroupType.Collection;
        }

        /// <inheritdoc />
        public string[] GetAccountNames(int groupId)
        {
            return db.BackupAccount.Where(a => a.BackupGroupId == groupId && !a.Deleted).OrderBy(a => a.AccountName).Select(a => a.AccountName).ToArray();
        }

        /// <inheritdoc />
        public void SetMaximumSpace(int groupId, int sizeGB)
        {
            if (sizeGB < 0)
            {
                throw new ArgumentException("The storage limit must be a positive number or 0 (unlimited)", nameof(sizeGB));
            }

            var group = GetGroup(groupId);
            // A limit of 0 means unlimited and skips both checks.
            if (sizeGB > 0)
            {
                var used = GetUsedSpaceGB(groupId);
                // The new limit must hold what the group and its subgroups already use. For
                // example, 40 GB used refuses a limit of 30.
                if (used > sizeGB)
                {
                    throw new ArgumentException("The MaxSize cannot be set to {0} GB; at least {1} GB is required".FormatWith(sizeGB, used));
                }

                if (group.ParentId.HasValue)
                {
                    var free = GetFreeSpaceGB(group.ParentId.Value);
                    // The parent's free space already has this group's share taken out: its
                    // MaxSize if limited, or otherwise its use. That share is added back. For
                    // example, with 20 GB free in the parent and a current limit of 50, the limit
                    // may rise to 70. An unlimited root reports int.MaxValue, which skips the
                    // check.
                    if (free < int.MaxValue && sizeGB > free + (group.MaxSize > 0 ? group.MaxSize : used))
                    {
                        throw new ArgumentException("The storage limit cannot be greater than the available free space ({0} GB)".FormatWith(free));
                    }
                }
            }

            Set(group, "MaxSize", group.MaxSize, sizeGB, () => group.MaxSize = sizeGB);
        }

        /// <inheritdoc />
        public void SetDefaultAccountSize(int groupId, int sizeMB)
        {
            var group = GetGroup(groupId);
            // The default is in MB and the group limit in GB, so the limit is scaled by 1024 as a
            // long to avoid overflow. For example, a limit of 10 GB allows defaults up to 10240
            // MB.
            if (sizeMB < 0 || (group.MaxSize > 0 && sizeMB > group.MaxSize * 1024L))
            {
                throw new ArgumentException("The default account size must be between 0 and the storage limit of the group");
            }

            Set(group, "DefaultLimit", group.DefaultLimit, sizeMB, () => group.DefaultLimit = sizeMB);
        }

        /// <inheritdoc />
        public void SetMaximumAccounts(int groupId, int maxAccounts)
        {
            var group = GetGroup(groupId);
            Set(group, "MaxUsers", group.MaxUsers, maxAccounts, () => group.MaxUsers = maxAccounts);
        }

        /// <inheritdoc />
        public void SetEnableDisable(int groupId, bool enable)
        {
            var group = GetGroup(groupId);
            // The column stores "disabled", so enable is inverted both for the value and for the
            // audit.
            Set(group, "Disabled", group.Disabled, !enable, () => group.Disabled = !enable);
        }

        /// <inheritdoc />
        public void RenameGroup(int groupId, string newName)
        {
            if (!IsGroupNameValid(newName, out var message, "group"))
            {
                throw new ArgumentException(message);
            }

            var group = GetGroup(groupId);
            // Another live group under the same parent must not have the new name. The group
            // itself is excluded, so changing only the letter case of its own name is allowed to
            // pass this check.
            if (db.BackupGroup.Any(g => g.Id != groupId && g.ParentId == group.ParentId && g.Name == newName && !g.Deleted))
            {
                throw new ArgumentException("A group with the name " + newName + " already exists");
            }

            // Set applies the change before auditing, so the old name must be captured first for
            // the audit row and the log.
            var oldName = group.Name;
            Set(group, "Name", oldName, newName, () => group.Name = newName);
            legacyMapper.ClearGroupCache();
            logger.Info("Group {0} renamed to {1}", oldName, newName);
        }

        /// <inheritdoc />
        public void AddBackupGroup(string groupName, string createKey, string password, bool adminGroup = false)
        {
            if (!IsGroupNameValid(groupName, out var message, "group"))
            {
                throw new ArgumentException(message);
            }

            var callContext = Globals.ExistingCallContext;
            // Always adds under the caller's collection, or under the root when there is none. No
            // size or account limits are set.
            var parentId = callContext?.AdminBackupGroup ?? legacyMapper.RootGroupId;
            if (db.BackupGroup.Any(g => g.ParentId == parentId && g.Name == groupName && !g.Deleted))
            {
                throw new ArgumentException("A group with the name " + groupName + " already exists");
            }

            var now = DateTime.UtcNow;
            var group = db.BackupGroup.Add(new BackupGroups
            {
                Name = groupName,
                GroupType = (int)(adminGroup ? GroupType.Collection : GroupType.Group),
                ParentId = parentId,
                GroupKey = createKey,
                GroupGuid = Guid.NewGuid(),
                CreatedOn = now,
                ModifiedOn = now,
                ModifiedBy = callContext?.UserName,
            });
            // The first save gives the group its Id for the audit row. The second save writes that
            // row.
            db.SaveChanges();
            Audit(group.Id, "Created", null, null);
            db.SaveChanges();
            legacyMapper.ClearGroupCache();
            logger.Info("Backup Group '{0}' has been added", groupName);
        }

        /// <inheritdoc />
        public void MoveGroup(int groupId, int newAdminGroupId)
        {
            var group = GetGroup(groupId);
            // The new parent must be the root or a collection.
            if (newAdminGroupId != legacyMapper.RootGroupId && !IsAdminGroup(newAdminGroupId))
            {
                throw new ArgumentException("The group " + newAdminGroupId + " is not a collection");
            }

            // Rejects a target found among the groups GetChildGroupsFunc returns for this group,
            // so the tree cannot gain a cycle.
            if (db.GetChildGroupsFunc(groupId).Any(g => g.Id == newAdminGroupId))
            {
                throw new ArgumentException("A group cannot be moved into itself or a group below it");
            }

            // The group's name must be free among the live children of the new parent.
            if (db.BackupGroup.Any(g => g.Id != groupId && g.ParentId == newAdminGroupId && g.Name == group.Name && !g.Deleted))
            {
                throw new ArgumentException("A group with the name " + group.Name + " already exists");
            }

            var oldParentId = group.ParentId;
            Set(group, "ParentId", oldParentId, newAdminGroupId, () => group.ParentId = newAdminGroupId);
            legacyMapper.ClearGroupCache();
            logger.Info("Group {0} moved from {1} to {2}", group.Name, oldParentId, newAdminGroupId);
        }

        /// <inheritdoc />
        public void DeleteGroup(int groupId)
        {
            var group = GetGroup(groupId);
            // The root has no parent and cannot be deleted.
            if (!group.ParentId.HasValue)
            {
                throw new ArgumentException("The root group cannot be deleted");
            }

            // Only an empty group can be deleted, meaning one with no live subgroups and no live
            // accounts. Deletion only sets the Deleted flag, and every query here skips flagged
            // rows.
            if (db.BackupGroup.Any(g => g.ParentId == groupId && !g.Deleted) || db.BackupAccount.Any(a => a.BackupGroupId == groupId && !a.Deleted))
            {
                throw new ArgumentException("The group " + group.Name + " is not empty");
            }

            Set(group, "Deleted", false, true, () => group.Deleted = true);
            legacyMapper.ClearGroupCache();
            logger.Info("Group {0} deleted", group.Name);
        }

        /// <inheritdoc />
        public void CheckGroupCertificate(int groupId, X509Certificate2 cert)
        {
            CheckGroupCertificate(groupId, legacyMapper.GetGroupName(groupId), cert);
        }

        /// <inheritdoc />
        public void CheckGroupCertificate(int groupId, string groupName, X509Certificate2 cert)
        {
            if (cert == null)
            {
                throw new ArgumentException("No certificate given for group " + groupName);
            }

            // Runs the CheckValidity check from the imported utility library before the RSA key
            // check.
            cert.CheckValidity();
            // A certificate without an RSA public key fails here, with a CryptographicException
            // rather than an ArgumentException.
            if (cert.GetRSAPublicKey() == null)
            {
                throw new CryptographicException("The certificate of group " + groupName + " has no RSA public key");
            }
        }

        /// <inheritdoc />
        public void CheckSearchCertificate(int groupId, string groupName, X509Certificate2 searchCert, X509Certificate2 groupCert)
        {
            CheckGroupCertificate(groupId, groupName, searchCert);
            // The search certificate must pass the same checks as a group certificate and must
            // also be issued by the group's own certificate.
            if (!Certificates.ValidateIssuer(searchCert, groupCert))
            {
                throw new CryptographicException("The Search Certificate of group " + groupName + " is not issued by its Group Certificate");
            }
        }

        /// <inheritdoc />
        public void SetGroupCertificate(int groupId, byte[] cert, bool checkPublicKey)
        {
            var group = GetGroup(groupId);
            // A certificate the mapper already gives for this group, from a collection, blocks
            // setting one on the group.
            if (legacyMapper.GetGroupCert(groupId) != null)
            {
                throw new ArgumentException("Group Certificate already set by a Collection Certificate");
            }

            var certificate = new X509Certificate2(cert);
            CheckGroupCertificate(groupId, group.Name, certificate);
            // When checkPublicKey is set and a certificate is already stored, the new one must
            // carry the same public key. The stored PEM text is read back from its UTF-8 bytes.
            if (checkPublicKey && !string.IsNullOrEmpty(group.Cert) && !new X509Certificate2(group.Cert.ToUtf8()).PublicKeyMatches(certificate))
            {
                throw new ArgumentException("Old certificate and new certificate do not have same public keys");
            }

            var pem = certificate.ExportCertificatePem();
            // Stored as PEM. The audit shows only placeholders, with the empty string as the old
            // value when no certificate was set before.
            Set(group, "Group Certificate", group.Cert == null ? string.Empty : "<Certificate>", "<Certificate>", () => group.Cert = pem);
        }

        /// <inheritdoc />
        public void SetSearchCertificate(int groupId, byte[] cert)
        {
            var group = GetGroup(groupId);
            if (string.IsNullOrEmpty(group.Cert))
            {
                throw new ArgumentException("You need a valid Group Certificate before you can have a Search Certificate for group " + group.Name);
            }

            var certificate = new X509Certificate2(cert);
            // The stored group certificate is passed as the issuer the search certificate must
            // chain to.
            CheckSearchCertificate(groupId, group.Name, certificate, new X509Certificate2(group.Cert.ToUtf8()));
            var pem = certificate.ExportCertificatePem();
            Set(group, "Search Certificate", group.SearchCert == null ? string.Empty : "<Certificate>", "<Certificate>", () => group.SearchCert = pem);
        }

        /// <inheritdoc />
        public void RemoveGroupCertificate(int groupId)
        {
            var group = GetGroup(groupId);
            // Clears the search certificate too, since it can only exist alongside a group
            // certificate that issued it.
            Set(group, "Group Certificate", "<Certificate>", "<Removed>", () =>
            {
                group.Cert = null;
                group.SearchCert = null;
            });
        }

        /// <inheritdoc />
        public string[] GetGroupsForUser(int userId)
        {
            return VisibleGroups(userId).OrderBy(g => g.Name).Select(g => g.Name).ToArray();
        }

        /// <inheritdoc />
        public string[] GetSubGroupsForUser(int groupId, int userId)
        {
            // Only the direct children of groupId that the user may see.
            return VisibleGroups(userId).Where(g => g.ParentId == groupId).OrderBy(g => g.Name).Select(g => g.Name).ToArray();
        }

        /// <inheritdoc />
        public string[] GetRootGroupsForUser(CallContext callContext)
        {
            // The caller's collection, or the root when the caller has none. Its direct live
            // children are returned.
            var top = callContext.AdminBackupGroup ?? legacyMapper.RootGroupId;
            return db.BackupGroup.Where(g => g.ParentId == top && !g.Deleted).OrderBy(g => g.Name).Select(g => g.Name).ToArray();
        }

        /// <summary>The groups the console user may see: all for an administrator without a collection, else those
        /// below the collection the user administers and those granted to the user.</summary>
        private IQueryable<BackupGroups> VisibleGroups(int userId)
        {
            // A missing or deleted user throws, so an unknown id never falls through to an empty
            // list.
            var user = db.AccessUser.FirstOrDefault(u => u.Id == userId && !u.Deleted) ?? throw new ArgumentException("The user " + userId + " does not exist");
            var groups = db.BackupGroup.Where(g => !g.Deleted);
            if (user.Admin && !user.AdminBackupGroupId.HasValue)
            {
                return groups;
            }

            // Left as a query, not run here. It and the child-group function are folded into the
            // caller's SQL as subqueries.
            var granted = db.AccessUserBackupGroups.Where(a => a.AccessUserId == userId).Select(a => a.BackupGroupId);
            if (!user.AdminBackupGroupId.HasValue)
            {
                return groups.Where(g => granted.Contains(g.Id));
            }

            var below = db.GetChildGroupsFunc(user.AdminBackupGroupId.Value).Select(c => c.Id);
            return groups.Where(g => below.Contains(g.Id) || granted.Contains(g.Id));
        }

        /// <summary>The sizes and limits of the groups that are not deleted.</summary>
        private List<BackupGroupSizes2> LoadSizes()
        {
            // Untracked: the view's entity key (GroupType, Size, MaxSize) is not unique, and tracking would fold rows
            // with equal keys into one.
            var live = db.BackupGroup.Where(g => !g.Deleted).Select(g => (int?)g.Id);
            // Id is nullable in the view, so the live ids are projected as int? for Contains,
            // which becomes one SQL IN subquery.
            return db.BackupGroupSize2.AsNoTracking().Where(s => live.Contains(s.Id)).ToList();
        }

        private static double UsedGB(int groupId, List<BackupGroupSizes2> groups)
        {
            var group = groups.FirstOrDefault(g => g.Id == groupId);
            if (group == null)
            {
                throw new ArgumentException("The group " + groupId + " does not exist");
            }

            // Size is the group's own use in MB, converted to GB. Each direct child adds its
            // MaxSize when limited, or else its own recursive use. For example, 2048 MB plus a
            // child limited to 10 GB plus an unlimited child using 3 GB gives 15 GB.
            return group.Size / 1024.0 + groups.Where(g => g.ParentId == groupId).Sum(c => c.MaxSize > 0 ? c.MaxSize : UsedGB(c.Id.Value, groups));
        }

        private static double FreeGB(int groupId, List<BackupGroupSizes2> groups)
        {
            var group = groups.FirstOrDefault(g => g.Id == groupId) ?? throw new ArgumentException("The group " + groupId + " does not exist");
            // A limited group has its limit minus its use.
            if (group.MaxSize > 0)
            {
                return group.MaxSize - UsedGB(groupId, groups);
            }

            // An unlimited group shares its parent's free space, so the search climbs until it
            // reaches a limited group or the root.
            if (group.ParentId.HasValue)
            {
                return FreeGB(group.ParentId.Value, groups);
            }

            // The root: the licence sets its limit (-1: none).
            return ASGlobals.MaxAllocationGB == -1 ? int.MaxValue : ASGlobals.MaxAllocationGB - UsedGB(groupId, groups);
        }

        private BackupGroups GetGroup(int groupId)
        {
            // Every change here goes through this lookup, so a deleted group cannot be changed and
            // an unknown id throws ArgumentException.
            return db.BackupGroup.FirstOrDefault(g => g.Id == groupId && !g.Deleted) ?? throw new ArgumentException("The group " + groupId + " does not exist");
        }

        private string PluginName(int pluginId)
        {
            // Falls back to the id as text, so audit and log lines still name an unknown plugin.
            return db.Plugin.Where(p => p.Id == pluginId).Select(p => p.ShortName).FirstOrDefault() ?? pluginId.ToString();
        }

        private void Set(BackupGroups group, string action, object oldValue, object newValue, Action change)
        {
            // The change runs before the stamp and the audit. The single SaveChanges then writes
            // the change and its audit row together. Callers must read any old value before
            // calling.
            change();
            var callContext = Globals.ExistingCallContext;
            // Outside a call context, ModifiedBy becomes null.
            group.ModifiedBy = callContext?.UserName;
            group.ModifiedOn = DateTime.UtcNow;
            Audit(group.Id, action, oldValue, newValue);
            db.SaveChanges();
        }

        private void Audit(int groupId, string action, object oldValue, object newValue)
        {
            var callContext = Globals.ExistingCallContext;
            // Only stages the row with the caller's name and address, both null without a call
            // context. Nothing is written until the caller's next SaveChanges.
            db.AuditBackupGroup.Add(new AuditBackupGroups(groupId, action, callContext?.UserName, callContext?.RemoteAddress, oldValue, newValue, DateTime.UtcNow));
        }
    }
}
