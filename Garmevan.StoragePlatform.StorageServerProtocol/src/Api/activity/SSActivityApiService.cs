/*
 * Exposes the activity manager's task activity in three shapes: counts per activity type (as
 * objects or as Name=Count text), a detailed list of running and queued items tagged with this
 * server's GUID, and the legacy list. Each call reads the manager afresh, and the service keeps
 * nothing but the manager it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.activity
{
    /// <summary>
    /// Task activity of this storage server, read from its activity manager.
    /// </summary>
    public class SSActivityApiService : IActivityApiService
    {
        public SSActivityApiService(IActivityManager activityManager)
        {
            ActivityManager = activityManager;
        }

        private IActivityManager ActivityManager { get; }

        public IEnumerable<AccountActivitySummary> GetTaskActivity()
        {
            // Numeric codes become enum names; a code with no enum member prints as its number.
            return ActivityManager.GetActivitySummary().Select(activity => new AccountActivitySummary
            {
                Activity = ((ActivityType)activity.Activity).ToString(),
                ActivityCount = activity.ActivityCount
            });
        }

        /// <summary>
        /// Plain-text form, one "Name=Count" line per activity type above 2, sorted by code.
        /// </summary>
        public string GetTaskActivityBare()
        {
            // ToList gives a local list, so the zero-count entries added below go only into it.
            var activity = ActivityManager.GetActivitySummary().ToList();
            foreach (ActivityType t in Enum.GetValues(typeof(ActivityType)))
            {
                // Types with code 2 or below are not padded, but any that the summary already
                // holds are still printed.
                if ((int)t <= 2)
                    continue;
                if (activity.Find(a => a.Activity == (int)t) == null)
                    activity.Add(new AccountActivity { Activity = (int)t, ActivityCount = 0 });
            }
            // Sorting by numeric code puts padded entries in place; for example, codes 5 and 3
            // with padded 4 print as 3, 4, 5.
            activity.Sort((x, y) => x.Activity.CompareTo(y.Activity));

            var sb = new StringBuilder();
            foreach (var item in activity)
                sb.AppendLine(((ActivityType)item.Activity).ToString() + "=" + item.ActivityCount.ToString());
            return sb.ToString();
        }

        public IEnumerable<dtoActivityItem> GetTaskActivityDetail(CallContext callContext)
        {
            string server = Globals.BaseSettings.ServerGuid;
            // Running activities come first, then queued ones, and ToList fixes the result at the
            // time of the call.
            return ActivityManager.ActivityList.Concat(ActivityManager.QueuedActivity.Values).Select(item => new dtoActivityItem
            {
                StorageServer = server,
                TaskId = item.TaskId,
                ActivityType = item.ActivityType,
                Message = item.Message,
                Position = item.Position,
                Total = item.Total,
                AccountGuid = item.AccountGuid,
                AccountId = item.AccountId,
                GroupId = item.GroupId,
                AccountName = item.AccountName,
                AccountGroup = item.AccountGroup,
                ActivityId = (int)item.ActivityType
            }).ToList();
        }

        public IEnumerable<Activity> GetLegacyTaskActivityDetail(CallContext callContext)
        {
            // Passed straight to the manager with the caller's user agent and local address.
            return ActivityManager.GetSSActivity(callContext.Request.UserAgent, callContext.LocalAddress);
        }

        public void Dispose()
        {
        }
    }
}
