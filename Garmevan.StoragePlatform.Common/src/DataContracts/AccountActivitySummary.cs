/*
 * Pairs an activity name with how many times it occurred, and formats the pair as text for
 * display.
 */
using System.Resources;
using Garmevan.StoragePlatform.Common.Extensions;
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.DataContracts
{
	/// <summary>
	/// Provides activity summary data about an account.
	/// </summary>
	public struct AccountActivitySummary
	{
		public string Activity
		{ get; set; }
		public int ActivityCount
		{ get; set; }

        public override string ToString()
        {
            // For example, Activity "Login" with ActivityCount 3 formats as "Login: 3".
            return string.Format("{0}: {1}", Activity, ActivityCount);
        }
    }
}
