using System;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Helpers of the storage server's settings.</summary>
    public static class Extensions
    {
        /// <summary>The longest time an account may back up without the account server confirming its login.</summary>
        private static readonly TimeSpan MaxDirectLoginGracePeriod = TimeSpan.FromDays(14.0);

        /// <summary>A configured grace period may shorten the default of 14 days, not lengthen it or go below zero.</summary>
        public static TimeSpan LimitDirectLoginGracePeriod(TimeSpan gracePeriod) =>
            gracePeriod < TimeSpan.Zero ? TimeSpan.Zero : gracePeriod > MaxDirectLoginGracePeriod ? MaxDirectLoginGracePeriod : gracePeriod;
    }
}
