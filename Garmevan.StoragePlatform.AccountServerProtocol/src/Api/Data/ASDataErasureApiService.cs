/*
 * Handles data erasure (deletion) requests on the account server. It creates requests, records the
 * file ranges to delete for each backup mount, applies partial updates to status, reason, notes
 * and service logs, and reads back the results that servers report. Storage and audit records go
 * through the injected data access object, while the helper changes status and creates erasure
 * tasks. Files can be added only while a request is Created, and patching its status to Approved
 * creates tasks for every account that has files in it. Access checks compare the access manager's
 * per-group rights against the two delete rights.
 */
namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Data
{
    using Garmevan.StoragePlatform.AccountServer.DataAccess;
    using Garmevan.StoragePlatform.AccountServer.Enums;
    using Garmevan.StoragePlatform.AccountServer.Interfaces;
    using Garmevan.StoragePlatform.Common;
    using Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure;
    using Garmevan.StoragePlatform.Common.Events;
    using Garmevan.StoragePlatform.Common.Interface;
    using Renvinex.Utilities.Compression;
    using Renvinex.Utilities.Exceptions;
    using Renvinex.Utilities.Strings;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class ASDataErasureApiService : IASDataErasureApiService
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger(typeof(IASDataErasureApiService));

        /// <summary>
        /// The last three dependencies default to null. The calls that use them dereference them
        /// without checks, so the service must be built with them for those calls: results need the
        /// data key manager and event monitor, and permission checks need the access manager.
        /// </summary>
        public ASDataErasureApiService(IDataErasureDataAccess dataAccess, IDataErasureHelp helper, IASDataKeyManager asDataKeyManager = null, IAccessManager accessManager = null, IEventMonitor eventMonitor = null)
        {
            this.DataAccess = dataAccess;
            this.Helper = helper;
            this.ASDataKeyManager = asDataKeyManager;
            this.AccessManager = accessManager;
            this.EventMonitor = eventMonitor;
        }

        private IASDataKeyManager ASDataKeyManager { get; }

        private IEventMonitor EventMonitor { get; }

        private IAccessManager AccessManager { get; }

        public IDataErasureDataAccess DataAccess { get; set; }

        public IDataErasureHelp Helper { get; }

        /// <summary>
        /// The new request starts in Created status, stamped with the UTC time. It is saved first,
        /// then a Created audit record with no value is written, then its guid is logged.
        /// </summary>
        public IDataErasure CreateDataErasureRequest(string reason, string notes, string username, string ip)
        {
            DataErasure erasure = new DataErasure
            {
                CreatedBy = username,
                CreatedOn = DateTime.UtcNow,
                Reason = reason,
                Status = (int)DataErasureStatus.Created,
                Notes = notes,
            };

            this.DataAccess.SaveDataErasure(erasure);

            this.DataAccess.WriteAuditRecord(erasure, username, ip, DataErasureAuditAction.Created, null);

            this._logger.Info($"Deletion Request {erasure.ErasureGuid} has been created by {username}");

            return erasure;
        }

        /// <summary>
        /// Saves through the entity's own Save, with its creator as the user. Unlike the other
        /// writes, this goes around DataAccess and writes no audit record.
        /// </summary>
        public IDataErasure SaveDataErasure(IDataErasure erasure)
        {
            erasure.Save(erasure.CreatedBy);
            return erasure;
        }

        /// <summary>
        /// Applies a partial update from the keys "status", "reason", "notes" and "logs". newValues
        /// is edited in place so that, by the end, it holds only the fields that really changed,
        /// and each of those gets one audit record. An unknown request gives 404. Nothing is saved
        /// or audited when the entity is not dirty.
        /// </summary>
        public void PatchDataErasure(Guid erasureGuid, Dictionary<string, string> newValues, string username, string ip, Action checkIfUserHasPermissionToDeleteData)
        {
            IDataErasure erasure = this.DataAccess.GetDataErasure(erasureGuid);
            if (erasure.IsNew)
            {
                throw new HttpException(404, Garmevan.StoragePlatform.AccountServer.Properties.Resources.ErasureId_not_on_server);
            }

            if (newValues.TryGetValue("status", out string strStatus))
            {
                // The parse ignores case, so "approved" gives Approved, and Enum.TryParse also
                // accepts a numeric string. Text that does not parse gives 400.
                if (!Enum.TryParse(strStatus, true, out DataErasureStatus status))
                {
                    throw new HttpException(400, Properties.Resources.Invalid_DataErasureStatus_provided);
                }

                // Setting the current status again is dropped from newValues, so it gets no audit
                // record and does not trigger approval a second time.
                if (erasure.Status == (int)status)
                {
                    newValues.Remove("status");
                }
                else
                {
                    // Action returns nothing, so the callback can refuse approval only by
                    // throwing. It runs before the status changes, so a refusal leaves the request
                    // as it was.
                    if (status == DataErasureStatus.Approved
                        && checkIfUserHasPermissionToDeleteData != null)
                    {
                        checkIfUserHasPermissionToDeleteData();
                    }

                    this.Helper.UpdateErasureStatus(erasure, status);

                    // If task creation fails, TryCreateErasureTasks throws a 500 HttpException,
                    // which leaves this method before the save below.
                    if (status == DataErasureStatus.Approved)
                    {
                        this.TryCreateErasureTasks(erasure);
                    }

                    // Rewrites the value as the enum name, so "approved" becomes "Approved". That
                    // form is used for the audit value and the log text.
                    newValues["status"] = status.ToString();
                }
            }

            if (newValues.TryGetValue("reason", out string reason))
            {
                // A reason that Comparison.SameText judges equal to the stored one is removed, so
                // it is neither assigned nor audited. Notes follow the same rule below.
                if (Comparison.SameText(erasure.Reason, reason))
                {
                    newValues.Remove("reason");
                }
                else
                {
                    erasure.Reason = reason;
                }
            }

            if (newValues.TryGetValue("notes", out string notes))
            {
                if (Comparison.SameText(erasure.Notes, notes))
                {
                    newValues.Remove("notes");
                }
                else
                {
                    erasure.Notes = notes;
                }
            }

            // Logs are always appended to what is stored, never replacing it. The key is always
            // removed, so log text never becomes an audit record.
            if (newValues.TryGetValue("logs", out string logs))
            {
                if (Formatting.IsNullOrEmpty(erasure.ServiceLogs))
                {
                    erasure.ServiceLogs = logs;
                }
                else
                {
                    erasure.ServiceLogs += "\n\r" + logs;
                }

                newValues.Remove("logs");
            }

            // IsDirty is the entity's own change tracking. A patch that changed nothing returns
            // here without saving or auditing.
            if (!erasure.IsDirty)
            {
                return;
            }

            this.DataAccess.SaveDataErasure(erasure);

            // Only keys that DataErasureHelper.DataErasureAuditActions maps to an action are
            // audited, and any other key is skipped without error.
            foreach (KeyValuePair<string, string> kvp in newValues)
            {
                if (DataErasureHelper.DataErasureAuditActions.TryGetValue(kvp.Key, out DataErasureAuditAction action))
                {
                    this.DataAccess.WriteAuditRecord(erasure, username, ip, action, kvp.Value);

                    if (action == DataErasureAuditAction.StatusChanged)
                    {
                        // This parse is case-sensitive, but the value was already normalized
                        // above. A change to Created logs at Info, while a change to Approved, or
                        // a value that fails to parse, logs at Debug.
                        var result = Enum.TryParse(kvp.Value, out DataErasureStatus status)
                            && status != DataErasureStatus.Approved
                            ? NLog.LogLevel.Info
                            : NLog.LogLevel.Debug;

                        this._logger.Log(result, $"Deletion Request {erasureGuid} has been {kvp.Value.ToLower()} by {username}");
                    }
                }
            }
        }

        /// <summary>
        /// The account must exist (not new), must not be deleted, and must report a client protocol
        /// version of at least SPConstants.ClientProtocolDataErasureSupportVersion.
        /// </summary>
        public bool CheckForSupport(string accountGuid)
        {
            var account = this.DataAccess.GetBackupAccount(accountGuid);

            return !account.IsNew
                && !account.Deleted
                && account.ClientProtocolVersion >= SPConstants.ClientProtocolDataErasureSupportVersion;
        }

        /// <summary>
        /// An unknown request gives 400 here, not 404, and a request past Created gives 409.
        /// GetItemsFromRange hands each range of a mount's ItemRanges to InsertErasureFile as a
        /// start and count, and each call stores one row.
        /// </summary>
        public void UpdateDataErasureFiles(Guid erasureGuid, dtoFileErasure fileErasure, string username, string ip)
        {
            IDataErasure erasure = this.DataAccess.GetDataErasure(erasureGuid);
            if (erasure.IsNew)
            {
                throw new HttpException(400);
            }

            if (erasure.Status != (int)DataErasureStatus.Created)
            {
                throw new HttpException(409, Properties.Resources.Files_can_only_be_added_to_Created_DataErasure);
            }

            foreach (dtoBackup backup in fileErasure.Backups)
            {
                foreach (dtoMount mount in backup.Mounts)
                {
                    //Handle ranges
                    try
                    {
                        // Any exception raised while handling the ranges or inserting rows becomes
                        // a 400 that carries the request guid and the original message.
                        UtilitiesHelper.GetItemsFromRange(mount.ItemRanges, InsertErasureFile);
                    }
                    catch (Exception ex)
                    {
                        throw new HttpException(400, $"Unable to add files to Deletion {erasureGuid}; " + ex.Message, ex);
                    }

                    void InsertErasureFile(int start, int count)
                    {
                        // AccountId is parsed for every row, so a malformed id throws a
                        // FormatException, which the catch above turns into 400.
                        DataErasureFile erasureFile = new DataErasureFile(erasureGuid, Guid.Parse(fileErasure.AccountId), backup.BackupDate, mount.MountId, start, count);
                        this.DataAccess.AddErasureFile(erasureFile, username);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps task creation so that any failure reaches the caller as a 500 naming the request,
        /// with the cause kept as the inner exception.
        /// </summary>
        internal void TryCreateErasureTasks(IDataErasure erasure)
        {
            try
            {
                this.CreateErasureTasks(erasure);
            }
            catch (Exception ex)
            {
                throw new HttpException(500, $"Unable to create the tasks for Deletion Request {erasure.ErasureGuid}", ex);
            }
        }

        private void CreateErasureTasks(IDataErasure erasure)
        {
            Guid erasureGuid = erasure.ErasureGuid;
            string[] accountGuids = this.DataAccess.GetAccountGuidsForErasure(erasureGuid).ToArray();
            // A request with no accounts only logs a warning. No tasks are created, and the
            // approval in PatchDataErasure still goes ahead.
            if (!accountGuids.Any())
            {
                this._logger.Warn($"The Deletion Request {erasureGuid} does not contain any files to delete");
                return;
            }

            // All accounts are passed together, so the helper creates their tasks inside one
            // transaction.
            this.Helper.CreateErasureTasksWithinTransaction(erasureGuid, accountGuids);
        }

        public IEnumerable<IDataErasureFile> GetDataErasureFiles(Guid erasureGuid, Guid? accountGuid = null)
        {
            return this.DataAccess.GetErasureFiles(erasureGuid, accountGuid?.ToString());
        }

        /// <summary>
        /// The accounts of the request among the given ones, each with the results of its servers: the
        /// DataErasureEventArgs the servers sent (EventMonitor keeps them), opened with the account's data key.
        /// </summary>
        public IEnumerable<dtoErasureAccountResults> GetDataErasureResults(Guid erasureGuid, IEnumerable<string> accountGuids)
        {
            // The events are loaded once into a list because ReadErasureResults goes through all
            // of them for every account. Only accounts that are both in the request and in
            // accountGuids are kept, compared without case. A null list gives no results, and each
            // account's name is looked up separately.
            var received = this.EventMonitor.GetDataErasureEvents(erasureGuid).ToList();
            return this.DataAccess.GetAccountGuidsForErasure(erasureGuid)
                .Intersect(accountGuids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase)
                .Select(guid => new dtoErasureAccountResults(guid, this.ReadErasureResults(guid, received)) { AccountName = this.DataAccess.GetBackupAccount(guid).AccountName })
                .ToList();
        }

        /// <summary>
        /// The received results that the account's data key opens (each is compressed and encrypted under the data key
        /// of its account) and that are the account's.
        /// </summary>
        private IEnumerable<dtoErasureResult> ReadErasureResults(string accountGuid, IEnumerable<DataErasureEventArgs> received)
        {
            // The key is fetched outside the try below, so a key missing from the cache makes the
            // whole results call throw rather than skipping that account.
            byte[] dataKey = this.GetDataKey(accountGuid);
            var results = new List<dtoErasureResult>();
            // Events with no Result payload are left out before any decryption is attempted.
            foreach (var erasureEvent in received.Where(e => e.Result != null))
            {
                try
                {
                    using (var stream = new MemoryStream(erasureEvent.Result).Decompress(false, dataKey))
                    using (var reader = new StreamReader(stream))
                    {
                        var result = Newtonsoft.Json.JsonConvert.DeserializeObject<dtoErasureResult>(reader.ReadToEnd());
                        // Even when the key opens a result, it is kept only if its AccountId
                        // matches, as Comparison.SameText judges it.
                        if (accountGuid.SameText(result.AccountId))
                        {
                            results.Add(result);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The result of another account of the request: this data key does not open it.
                    this._logger.Debug($"Result {erasureEvent.FileName} is not one of Account {accountGuid}: {ex.Message}");
                }
            }

            return results;
        }

        /// <summary>
        /// Group admins are always allowed. Anyone else needs "group.deleteuser" or
        /// "group.deleteusers" (compared without case) in the rights of at least one group, and
        /// null rights lists are skipped.
        /// </summary>
        public bool IsUserAllowedToCreateDataErasure(string username, bool isGroupAdmin)
        {
            if (isGroupAdmin)
            {
                return true;
            }

            Dictionary<int, List<string>> accessRights = this.AccessManager.GetAccessUserRights(username);
            foreach (var kvp in accessRights)
            {
                if (kvp.Value != null)
                {
                    if (kvp.Value.Exists(r => r.Equals("group.deleteuser", StringComparison.OrdinalIgnoreCase) ||
                    r.Equals("group.deleteusers", StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Collects the groups of the request's accounts, optionally limited to one account, in
        /// which the user lacks delete rights. It returns true with null groupsNotAllowed when
        /// there are none, including when the request has no groups. For admins, only
        /// adminBackupGroup.HasValue is read, never its value.
        /// </summary>
        public bool IsUserAllowedToDeleteData(Guid erasureGuid, Guid? accountGuid, string username, bool isGroupAdmin, int? adminBackupGroup, out IEnumerable<string> groupsNotAllowed)
        {
            IEnumerable<BackupGroupInfo> groupsInErasure = this.DataAccess.GetGroupsForAccountsInErasure(erasureGuid, accountGuid);

            if (isGroupAdmin && adminBackupGroup.HasValue)
            {
                // Filter on the groups the admin is not authorised to delete
                List<BackupGroupInfo> groupsNotAllowedToDeleteIt = groupsInErasure.Where(g => !this.AccessManager.HasAccessUserRightsInBackupGroup(g.Id, username)).ToList();
                if (!groupsNotAllowedToDeleteIt.Any())
                {
                    groupsNotAllowed = null;
                    return true;
                }
                else
                {
                    // The paths are projected lazily from the list that has already been built.
                    groupsNotAllowed = groupsNotAllowedToDeleteIt.Select(g => g.GroupPath);
                    return false;
                }
            }
            else
            {
                Dictionary<int, List<string>> accessRights = this.AccessManager.GetAccessUserRights(username);
                // A group is denied when it has no entry in the rights, when its list is null, or
                // when the list has neither delete right. For example, rights {5:
                // ["group.DeleteUsers"]} with groups 5 and 7 deny only group 7, so the call
                // returns false with group 7's path.
                List<BackupGroupInfo> groupsNotAllowedToDeleteIt = groupsInErasure.Where(g =>
                            !accessRights.TryGetValue(g.Id, out var accessRight) ||
                            accessRight == null ||
                            !accessRight.Exists(r =>
                                r.Equals("group.deleteuser", StringComparison.OrdinalIgnoreCase) ||
                                r.Equals("group.deleteusers", StringComparison.OrdinalIgnoreCase)
                            ))
                    .ToList();

                if (!groupsNotAllowedToDeleteIt.Any())
                {
                    groupsNotAllowed = null;
                    return true;
                }
                else
                {
                    groupsNotAllowed = groupsNotAllowedToDeleteIt.Select(g => g.GroupPath);
                    return false;
                }
            }
        }

        public IEnumerable<dtoErasureAudit> GetDataErasureAudit(Guid erasureGuid)
        {
            // Reads the audit rows straight from the audit collection, filtered by request guid,
            // rather than through DataAccess. Load runs the query, and the projection to DTOs is
            // lazy.
            return new DataErasureAuditCollection().Where(DataErasureAudit.Columns.ErasureGuid, erasureGuid).Load()
                .Select(a => new dtoErasureAudit(erasureGuid, a.Timestamp, a.AuditUser, a.AuditIP, a.Action, a.ValueX));
        }

        public string GetDataErasureLogs(Guid erasureGuid)
        {
            // An unknown request gives 404. A known one returns its service logs, which may be
            // null or empty if nothing was ever appended.
            IDataErasure erasure = this.DataAccess.GetDataErasure(erasureGuid);
            if (erasure.IsNew)
            {
                throw new HttpException(404);
            }

            return erasure.ServiceLogs;
        }

        private byte[] GetDataKey(string accountGuid)
        {
            // Only a key already in the manager's cache is used, and this method never fetches
            // one. Without a cached key it throws a plain Exception.
            if (this.ASDataKeyManager.TryGetCachedDataKey(accountGuid, out byte[] result))
            {
                return result;
            }
            throw new Exception("The encryption key for Account " + accountGuid + " is not available at this moment");
        }
    }
}
