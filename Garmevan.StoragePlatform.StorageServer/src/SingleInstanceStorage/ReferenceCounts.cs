/*
 * Attaches four settable counters, all starting at zero, to a required instance entry; the
 * constructor rejects a null entry.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
	public class ReferenceCounts
    {
		public ReferenceCounts(InstanceEntry entry)
		{
			Entry = entry ?? throw new ArgumentNullException("entry");
        }

		public InstanceEntry Entry { get; }

		public int UnchangedCount { get; set; }

		public int ChangedCount { get; set; }

        public int PatchCount { get; set; }

        public int CleanVersionCount { get; set; }
	}
}
