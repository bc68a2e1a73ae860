/*
 * Queues a background job that sends the settings of every live account of a group, and optionally
 * of its child groups, to their storage servers. The job runs later on the concurrent helper, so
 * it takes its database context and account helper from the provider it is handed instead of from
 * fields. Accounts are sent one after another, and a failure is logged and the loop goes on.
 */
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common.BackupClient;

using Microsoft.Extensions.DependencyInjection;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Queues on the account server's concurrent helper (IASConcurrentHelper) the update of the settings of a group's
    /// accounts on their storage servers, one account after the other, in a scope of its own.
    /// </summary>
    public class ConcurrentAccountSettingsUpdater : IConcurrentAccountSettingsUpdater
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IASConcurrentHelper concurrentHelper;

        public ConcurrentAccountSettingsUpdater(IASConcurrentHelper concurrentHelper)
        {
            this.concurrentHelper = concurrentHelper;
        }

        /// <inheritdoc />
        public void QueueUpdateAllAccountSettingsForGroupOnSS(int groupId, bool includeChildGroups)
        {
            concurrentHelper.Queue(provider =>
            {
                var db = provider.GetRequiredService<StoragePlatformEntities>();
                var helper = provider.GetRequiredService<IBackupAccountHelper>();
                // The group itself is added when the child list lacks it, so it is always among
                // the ids.
                var groupIds = includeChildGroups ? db.GetChildGroupsFunc(groupId).Select(g => g.Id).ToList() : new[] { groupId }.ToList();
                if (!groupIds.Contains(groupId))
                {
                    groupIds.Add(groupId);
                }

                // The guids are read in full before the loop, so the query has finished before any
                // account is updated.
                var guids = db.BackupAccount.Where(a => groupIds.Contains(a.BackupGroupId) && !a.Deleted).Select(a => a.Guid).ToList();
                foreach (var guid in guids)
                {
                    // Each account is loaded fresh by guid; unlike the call in
                    // ClientRequestHelper, no user key is passed to the helper.
                    IBackupAccount account = new BackupAccount(guid);
                    SPResponseCode ret = SPResponseCode.OK;
                    if (!helper.UpdateAccountSettingsOnSS(helper.GetAccountInfo(guid), ref account, ref ret))
                    {
                        logger.Warn("Settings of account {0} not sent to its StorageServer: {1}", guid, ret);
                    }
                }
            });
        }
    }
}
