/*
 * Contract for tracking and controlling running or queued tasks per account, with each task seen
 * through IActivityQueryable. A task registers with AccountLogin under an activity type and leaves
 * with AccountLogout. The remaining members report what an account is busy with, or stop tasks by
 * type, id or task class, optionally removing them from the queue.
 */
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer.Tasks;
using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IActivityManager
    {
        Dictionary<string, ActivityItem> QueuedActivity { get; set; }

        bool IsDirty { get; set; }

        ActivityItem[] ActivityList { get; }

        List<ActivityListItem> ActivityItems { get; }

        // Methods

        #region Task control methods

        bool IsAccountLocked(string accountGuid);

        bool IsAccountBusyWith(string accountGuid, IEnumerable<ActivityType> activityTypes);

        /// <summary>
        /// The generic forms select tasks by their class, which must derive from Base.
        /// </summary>
        bool IsAccountBusyWith<T>(string accountGuid) where T : Base;


        List<ActivityType> GetAccountActivity(string accountGuid);

        IEnumerable<ActivityListItem> GetAccountActivityList(string accountGuid);

        bool AccountLogin(ActivityType activityType, IActivityQueryable task);

        void AccountLogout(IActivityQueryable task);

        void StopAllTasks(bool removeFromQueue, TimeSpan timeToWait);

        bool StopTasks(ActivityType type, string accountGuid, bool removeFromQueue);

        bool StopTask(string taskId, bool removeFromQueue);

        bool StopTasks<T>(string accountGuid, bool removeFromQueue) where T : Base;

        void PhantomUsers(object users);
        #endregion


        IEnumerable<AccountActivity> GetActivitySummary();

        Activity[] GetSSActivity(string userAgent, string localAddress);
    }
}
