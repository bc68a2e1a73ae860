/*
 * Sets the status of an erasure request and queues its erasure work on the storage servers.
 * CreateErasureTasksWithinTransaction first checks every account: each must be a stored account
 * with a storage server and port, and its data key must be in the key manager's cache. Only after
 * all accounts pass does it queue one task per account. Each task carries that account's files of
 * the request as JSON and goes to the account's server, with the data key, through an admin queue
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.api.Task;
using Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure;
using Garmevan.StoragePlatform.Common.Enums;

using Newtonsoft.Json;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>
    /// Moves data erasure requests on: their status, and the erasure tasks (AccountDataErasure) that the storage
    /// servers of the accounts run with the files of the request and the account's data key.
    /// </summary>
    public class DataErasureHelper : IDataErasureHelp
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>The audited changes of a request, by the name of the value that a PATCH changes.</summary>
        public static readonly Dictionary<string, DataErasureAuditAction> DataErasureAuditActions =
            new Dictionary<string, DataErasureAuditAction>(StringComparer.OrdinalIgnoreCase)
            {
                { "status", DataErasureAuditAction.StatusChanged }
            };

        /// <summary>
        /// Supplies the file rows of a request for each account.
        /// </summary>
        private readonly IDataErasureDataAccess dataAccess;
        /// <summary>
        /// Used only for data keys that are already cached.
        /// </summary>
        private readonly IASDataKeyManager dataKeyManager;

        public DataErasureHelper(IDataErasureDataAccess dataAccess, IASDataKeyManager dataKeyManager)
        {
            this.dataAccess = dataAccess;
            this.dataKeyManager = dataKeyManager;
        }

        /// <inheritdoc />
        public void UpdateErasureStatus(IDataErasure erasure, DataErasureStatus status)
        {
            // This only sets the value on the object and saves nothing, so the caller must save
            // the request afterwards.
            erasure.Status = (int)status;
        }

        /// <inheritdoc />
        public void CreateErasureTasksWithinTransaction(Guid erasureGuid, string[] accountGuids)
        {
            // The checked accounts are gathered first, so a missing server or key throws before
            // any task is queued.
            var tasks = new List<(string accountGuid, BackupAccountInfo account, byte[] dataKey)>();
            foreach (var accountGuid in accountGuids)
            {
                var account = new BackupAccountInfo(BackupAccountInfo.Columns.Guid, accountGuid);
                // A port of 0 counts as having no storage server.
                if (account.IsNew || string.IsNullOrEmpty(account.StorageServer) || account.StorageServerPort == 0)
                {
                    throw new InvalidOperationException("Account " + accountGuid + " has no StorageServer");
                }

                // Only a cached key is accepted. One account without a cached key stops the whole
                // request.
                if (!dataKeyManager.TryGetCachedDataKey(accountGuid, out byte[] dataKey))
                {
                    throw new InvalidOperationException("The encryption key for Account " + accountGuid + " is not available at this moment");
                }

                tasks.Add((accountGuid, account, dataKey));
            }

            foreach (var task in tasks)
            {
                // Only this account's files of the request go into its task.
                var files = dataAccess.GetErasureFiles(erasureGuid, task.accountGuid);
                var parameters = new Dictionary<string, string>
                {
                    { "AccountGuid", task.accountGuid },
                    { TaskParameterNames.DATA_ERASURE_FILES, JsonConvert.SerializeObject(new dtoFileErasures(erasureGuid, files)) }
                };

                string host = task.account.StorageServer;
                int port = task.account.StorageServerPort;
                // A separate queue connection is made for each account, with the admin password
                // looked up for that host and port.
                var queue = new QueueService(host, port, "admin", ASGlobals.GetAdminPassword(host, port), true);
                // Blocks until the server returns the task id. A failure here leaves the tasks of
                // earlier accounts already queued.
                var taskId = queue.QueueTask(StorageServerTasks.AccountDataErasure.ToString(), parameters, null, task.dataKey).GetAwaiter().GetResult();
                logger.Info("Deletion Request {0}: task {1} queued for account {2} on {3}:{4}", erasureGuid, taskId, task.accountGuid, host, port);
            }
        }
    }
}
