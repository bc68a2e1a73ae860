/*
 * Reads and writes data erasure requests, their file rows per account and their audit rows,
 * through record classes that load and save themselves. GetAllDataErasures narrows the full list
 * of requests to those a caller may see. A request is kept when one of its file rows is on an
 * authorised account, or when the caller created it. The account, file and group lookups for a
 * request all start from that request's file rows, which Files loads by erasure id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>The data erasure requests over their tables (DataErasure, DataErasureFile, DataErasureAudit).</summary>
    public class DataErasureDataAccess : IDataErasureDataAccess
    {
        /// <inheritdoc />
        public IDataErasure GetDataErasure(Guid erasureGuid)
        {
            return new DataErasure(erasureGuid);
        }

        /// <inheritdoc />
        public IEnumerable<IDataErasure> GetAllDataErasures(string userName, List<string> authorisedAccounts)
        {
            // Every request is loaded before any filtering. A null list of authorised accounts
            // means no narrowing, so the full list is returned.
            var all = new DataErasureCollection().Load();
            if (authorisedAccounts == null)
            {
                return all;
            }

            // Builds the ids of requests that have at least one file row on an authorised account.
            // This loads every file row, and account ids are compared without regard to case.
            var erasures = new HashSet<Guid>(new DataErasureFileCollection().Load()
                .Where(f => authorisedAccounts.Contains(f.AccountGuid, StringComparer.OrdinalIgnoreCase))
                .Select(f => f.ErasureGuid));
            // Example: user "ann" with accounts ["a1"]. A request with a file on a1 is kept, a
            // request created by "Ann" is kept, and the rest are dropped. An empty account list
            // keeps only the user's own requests.
            return all.Where(e => erasures.Contains(e.ErasureGuid) || string.Equals(e.CreatedBy, userName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <inheritdoc />
        public void SaveDataErasure(IDataErasure erasure)
        {
            // With no current call context, the request's own creator is passed to Save.
            erasure.Save(Globals.ExistingCallContext?.UserName ?? erasure.CreatedBy);
        }

        /// <inheritdoc />
        public void WriteAuditRecord(IDataErasure erasure, string userName, string ip, DataErasureAuditAction action, string value)
        {
            // Writes one audit row per call, stamped with the UTC time. The action is stored as
            // the enum's name.
            new DataErasureAudit
            {
                ErasureGuid = erasure.ErasureGuid,
                Timestamp = DateTime.UtcNow,
                AuditUser = userName,
                AuditIP = ip,
                Action = action.ToString(),
                ValueX = value
            }.Save();
        }

        /// <inheritdoc />
        public BackupAccount GetBackupAccount(string accountGuid)
        {
            return new BackupAccount(accountGuid);
        }

        /// <inheritdoc />
        public void AddErasureFile(DataErasureFile erasureFile, string userName)
        {
            erasureFile.Save(userName);
        }

        /// <inheritdoc />
        public IEnumerable<string> GetAccountGuidsForErasure(Guid erasureGuid)
        {
            // Gives one entry per account, with duplicates that differ only in case removed.
            return Files(erasureGuid).Select(f => f.AccountGuid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <inheritdoc />
        public IEnumerable<IDataErasureFile> GetErasureFiles(Guid erasureGuid, string accountGuid)
        {
            var files = Files(erasureGuid);
            // A null accountGuid returns every file of the request; otherwise only that account's
            // files are returned, compared without regard to case.
            return (accountGuid == null ? files : files.Where(f => string.Equals(f.AccountGuid, accountGuid, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <inheritdoc />
        public IEnumerable<BackupGroupInfo> GetGroupsForAccountsInErasure(Guid erasureGuid, Guid? accountGuid)
        {
            // When an account is given, only that account is looked at, and its Guid is turned
            // into text by ToString.
            var accounts = accountGuid.HasValue ? new[] { accountGuid.Value.ToString() } : GetAccountGuidsForErasure(erasureGuid);
            // Accounts that are not found (IsNew) are skipped, and several accounts in one group
            // yield that group's id once.
            var groupIds = accounts.Select(a => new BackupAccount(a)).Where(a => !a.IsNew).Select(a => a.BackupGroupId).Distinct();
            // Groups that are not found are dropped. ToList runs the lookups now rather than
            // leaving them deferred.
            return groupIds.Select(id => new BackupGroupInfo(BackupGroupInfo.Columns.Id, id)).Where(g => !g.IsNew).ToList();
        }

        private static DataErasureFileCollection Files(Guid erasureGuid)
        {
            // Loads the file rows of one request only.
            return new DataErasureFileCollection().Where(DataErasureFile.Columns.ErasureGuid, erasureGuid).Load();
        }
    }
}
