/*
 * Reads and sets a group's client version limit, with a null group id meaning the mapper's root
 * group. A change adds an audit row with the old and new value and the caller's user name and
 * address, then updates the group's value and modified fields, all committed by one SaveChanges.
 * Setting the stored value again returns false and writes nothing.
 */
using System;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The client version limit of a group (BackupGroup.ClientMaxVersion). The platform's limit is that of the root
    /// group; changes are audited with the caller (AuditBackupGroup).
    /// </summary>
    public class ClientUpdateHelper : IClientUpdateHelper
    {
        private readonly StoragePlatformEntities db;
        private readonly ILegacyMapper legacyMapper;

        public ClientUpdateHelper(StoragePlatformEntities db, ILegacyMapper legacyMapper)
        {
            this.db = db;
            this.legacyMapper = legacyMapper;
        }

        /// <inheritdoc />
        public string GetClientMaxVersion(int? backupGroupId)
        {
            // An unknown group id returns null, the same as a group that has no limit.
            int groupId = backupGroupId ?? legacyMapper.RootGroupId;
            return db.BackupGroup.Where(g => g.Id == groupId).Select(g => g.ClientMaxVersion).FirstOrDefault();
        }

        /// <inheritdoc />
        public bool SetClientMaxVersion(Version version, int? backupGroupId)
        {
            // A null Version becomes a null string, which clears the limit.
            return SetClientMaxVersion(version?.ToString(), backupGroupId);
        }

        /// <inheritdoc />
        public bool SetClientMaxVersion(string version, int? backupGroupId)
        {
            int groupId = backupGroupId ?? legacyMapper.RootGroupId;
            var group = db.BackupGroup.FirstOrDefault(g => g.Id == groupId) ?? throw new ArgumentException("There is no group " + groupId);
            // Blank input becomes null and other input is trimmed, so " 1.2 " against a stored
            // "1.2" returns false with no audit.
            var value = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
            if (value == group.ClientMaxVersion)
            {
                return false;
            }

            // Without a call context the user name and remote address are recorded as null.
            var callContext = Globals.ExistingCallContext;
            // The audit row is built before the field is changed, so it still holds the old value.
            db.AuditBackupGroup.Add(new AuditBackupGroups(group.Id, "ClientMaxVersion", callContext?.UserName, callContext?.RemoteAddress, group.ClientMaxVersion, value, DateTime.UtcNow));
            group.ClientMaxVersion = value;
            group.ModifiedBy = callContext?.UserName;
            group.ModifiedOn = DateTime.UtcNow;
            db.SaveChanges();
            return true;
        }
    }
}
