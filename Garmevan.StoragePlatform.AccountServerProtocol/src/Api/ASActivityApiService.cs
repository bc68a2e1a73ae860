/*
 * Turns the activity manager's records into the shapes the activity API returns. Summary counts
 * are either projected into AccountActivitySummary objects or, in the bare form, padded, sorted
 * and rendered as "Name=Count" text. The two detail methods hand back the manager's results
 * unchanged. The only state is the injected manager, and Dispose releases nothing.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Common.Structs;
using Renvinex.Utilities.Strings;

#endregion

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    public class ASActivityApiService : IActivityApiService, IDisposable
    {
        public ASActivityApiService(IActivityManager activityManager)
        {
            ActivityManager = activityManager;
        }
        
        private IActivityManager ActivityManager { get; }

        #region Methods
        

        public IEnumerable<AccountActivitySummary> GetTaskActivity()
        {
            // The manager is queried at once, but the projection is deferred until the caller
            // enumerates. An int code with no ActivityType member is named by its number.
            return ActivityManager.GetSSActivitySummary().Select(activity => new AccountActivitySummary
            {
                Activity = ((ActivityType) activity.Activity).ToString(),
                ActivityCount = activity.ActivityCount
            });			
        }

        public string GetTaskActivityBare()
        {
            var activity = ActivityManager.GetSSActivitySummary();
			
            // Make sure all activities on ActivityTypes above 2 are in the summary
            foreach (ActivityType activityType in Enum.GetValues(typeof (ActivityType)))
            {
                // Codes at or below LoggedIn get no zero entry, so they appear only when the
                // manager reported them.
                if ((int) activityType <= (int) ActivityType.LoggedIn)
                    continue;

                // A type with no entry in the summary gets a zero count, so every type above
                // LoggedIn appears in the output.
                if (activity.Find(a => a.Activity == (int) activityType) == null)
                    activity.Add(new AccountActivity {Activity = (int) activityType, ActivityCount = 0});
            }

            // Sorting by numeric code gives a fixed order whatever order the manager returned.
            activity.Sort((x, y) => x.Activity.CompareTo(y.Activity));

            // For example, {Activity = (int)ActivityType.LoggedIn, ActivityCount = 4} becomes
            // "LoggedIn=4".
            var activityText = activity.Select(item => ((ActivityType)item.Activity).ToString() + "=" + item.ActivityCount.ToString());
            var sb = new StringBuilder();
            sb.AppendLines(activityText);
            return sb.ToString();
        }

        public IEnumerable<dtoActivityItem> GetTaskActivityDetail(CallContext callContext) 
        {
            return ActivityManager.GetSSActivity();
        }

        public IEnumerable<Activity> GetLegacyTaskActivityDetail(CallContext callContext)
        {
            // Progress reporting is switched off for this API call.
            return ActivityManager.GetLegacySSActivity(showProgress: false);
        }        
        
        #endregion

        public void Dispose()
        {
            
        }
    }
}
