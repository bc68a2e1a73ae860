using System.Collections.Generic;

using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The task activity of the storage servers, as the account server gathers it from them.</summary>
    public interface IActivityManager
    {
        /// <summary>The number of running tasks of each activity type over all storage servers.</summary>
        List<AccountActivity> GetSSActivitySummary();

        /// <summary>The running and queued tasks of every storage server.</summary>
        IEnumerable<dtoActivityItem> GetSSActivity();

        /// <summary>The activity of every storage server in its older form, one entry a server.</summary>
        Activity[] GetLegacySSActivity(bool showProgress);

        /// <summary>Stops the tasks of the activity type for the account on every storage server.</summary>
        void CancelActivityItem(string accountGuid, ActivityType activityType);
    }
}
