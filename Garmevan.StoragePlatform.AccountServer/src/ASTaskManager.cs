/*
 * Runs the account server's queued tasks by overriding the base task processing. The RemoveGroup
 * task runs here, and every other task type goes back to the base class. Removal checks the group
 * and its subtree, soft-deletes the groups with audit rows, saves the changes, and then clears the
 * legacy mapper's group cache. The result goes into the task parameters as Status, plus Error on
 * failure, before the task file is removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;

using Renvinex.Utilities.FileSystem;

using TaskStatus = Garmevan.StoragePlatform.Common.Enums.TaskStatus;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The account server's task queue: the task files of AccountServerTasks in the task queue folder. It runs the
    /// removal of a group (RemoveGroup, queued by the group API); the other tasks are not run by this server part.
    /// </summary>
    public class ASTaskManager : SPTaskManager, IASTaskManager
    {
        private readonly StoragePlatformEntities db;
        /// <summary>
        /// The group cache of this mapper is cleared after a removal is saved, so later lookups do
        /// not return the deleted groups.
        /// </summary>
        private readonly ILegacyMapper legacyMapper;

        /// <summary>Creates the task manager.</summary>
        public ASTaskManager(ISPServiceApiFactory spServiceApiFactory, StoragePlatformEntities db, ILegacyMapper legacyMapper) : base(spServiceApiFactory)
        {
            this.db = db;
            this.legacyMapper = legacyMapper;
        }

        /// <inheritdoc />
        protected override void ProcessTask<T>(T task, FileStream taskFile, FileInformation file, string fileContent, Dictionary<string, string> taskParams)
        {
            // The task value is converted to an int and then to AccountServerTasks. Any task that
            // is not RemoveGroup is handed to the base class, and the method returns without
            // setting a status here.
            if ((AccountServerTasks)Enum.ToObject(typeof(AccountServerTasks), task.ToInt32(CultureInfo.InvariantCulture)) != AccountServerTasks.RemoveGroup)
            {
                base.ProcessTask(task, taskFile, file, fileContent, taskParams);
                return;
            }

            try
            {
                RemoveGroup(taskParams);
                // Completed is set only after RemoveGroup returns. A group that was already
                // deleted also counts as completed.
                taskParams["Status"] = TaskStatus.Completed.ToString();
            }
            catch (Exception e)
            {
                // A failure is logged and recorded in the parameters instead of being rethrown.
                // The task file is still removed below, with the Failed status and the message.
                Logger.Error(e, "Task {0} failed: {1}", file.Name, e.Message);
                taskParams["Status"] = TaskStatus.Failed.ToString();
                taskParams["Error"] = e.Message;
            }

            // This is reached after both success and failure.
            RemoveTaskFile(taskFile, taskParams, true);
        }

        /// <summary>
        /// Marks the group deleted, with the groups below it; the accounts in them must have been deleted before (on
        /// their storage servers).
        /// </summary>
        private void RemoveGroup(Dictionary<string, string> taskParams)
        {
            // A missing GroupId key throws KeyNotFoundException and a value that is not a number
            // throws FormatException; both end in the catch of ProcessTask. The InitiatedBy values
            // are optional and stay null when absent.
            var groupId = int.Parse(taskParams["GroupId"], CultureInfo.InvariantCulture);
            taskParams.TryGetValue("InitiatedBy", out var initiatedBy);
            taskParams.TryGetValue("InitiatedByAddress", out var initiatedByAddress);

            var group = db.BackupGroup.FirstOrDefault(g => g.Id == groupId) ?? throw new ArgumentException("The group " + groupId + " does not exist");
            // Removing a group that is already deleted does nothing, so a repeated task neither
            // fails nor writes audit rows again.
            if (group.Deleted)
            {
                return;
            }

            if (!group.ParentId.HasValue)
            {
                // A group without a parent is the root and is never removed.
                throw new InvalidOperationException("The root Collection cannot be deleted.");
            }

            // The ids are loaded once, so the same list drives both the account check and the
            // deletion.
            var tree = db.GetChildGroupsFunc(groupId).Select(g => g.Id).ToList();
            // A single live account anywhere in the tree stops the whole removal before any row
            // changes.
            if (db.BackupAccount.Any(a => tree.Contains(a.BackupGroupId) && !a.Deleted))
            {
                throw new InvalidOperationException("The group " + group.Name + " still holds backup accounts: they are deleted on their storage servers first");
            }

            var now = DateTime.UtcNow;
            // Groups in the tree that are already deleted are skipped and keep their earlier
            // ModifiedBy. All removed rows and audit rows share one timestamp.
            foreach (var removed in db.BackupGroup.Where(g => tree.Contains(g.Id) && !g.Deleted).ToList())
            {
                removed.Deleted = true;
                removed.ModifiedBy = initiatedBy;
                removed.ModifiedOn = now;
                db.AuditBackupGroup.Add(new AuditBackupGroups(removed.Id, "Deleted", initiatedBy, initiatedByAddress, removed.Name, string.Empty, now));
            }

            // One SaveChanges writes the flags and audit rows together. The cache is cleared and
            // the removal logged only if the save succeeds.
            db.SaveChanges();
            legacyMapper.ClearGroupCache();
            Logger.Info("Group {0} removed by {1}", group.Name, initiatedBy);
        }
    }
}
