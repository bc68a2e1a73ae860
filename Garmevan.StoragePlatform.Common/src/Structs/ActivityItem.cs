/*
 * Holds one task's progress report as a data contract, keyed by task, account and group, with
 * Progress derived from Position and Total.
 */
using System;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Structs
{
    [Serializable]
    [DataContract]
	public class ActivityItem
	{
        [DataMember]
        public ActivityType ActivityType { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public long Position { get; set; }

		[DataMember]
		public long Total { get; set; }

        [DataMember]
        public Guid? TaskId { get; set; }

        [DataMember]
        public string TaskFile { get; set; }

        [DataMember]
        public string AccountGuid { get; set; }

        [DataMember]
        public int? AccountId { get; set; }

        [DataMember]
        public int? GroupId { get; set; }

        [DataMember]
        public string SecondaryKey { get; set; }

        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public string AccountGroup { get; set; }

		/// <summary>
		/// Treats Position as the amount left: Position 25 of Total 100 gives 75, and 1 of 3 gives
		/// 100 - 33.33 truncated to 66; a non-positive Position or Total gives 0.
		/// </summary>
		public int Progress
		{
			get
			{
				if (Position <= 0 || Total <= 0)
					return 0;

				return (int)(100 - (Position * 100f / Total));
			}
		}
	}
}
