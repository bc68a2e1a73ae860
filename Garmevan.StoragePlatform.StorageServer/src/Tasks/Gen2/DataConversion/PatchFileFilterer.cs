/*
 * Reduces a list of index entries so that each patch chain is left with only its latest entry.
 * Patches get their pre-patch sizes fixed and are sorted by pre-patch thumbprint. Any entry that
 * some patch was built from is then dropped. Example: a base A, a patch P1 from A and a patch P2
 * from P1 leave only P2.
 */
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen2.DataConversion
{
	internal class PatchFileFilterer
	{
		private readonly DataIndex dataIndex;

		public PatchFileFilterer(DataIndex dataIndex)
		{
			this.dataIndex = dataIndex;
		}

		public IList<InstanceEntry> FilterOutPatches(IList<InstanceEntry> indexEntries)
		{
			var nonPatches = new List<InstanceEntry>(indexEntries.Count);
			IEnumerable<InstanceEntry> entries = indexEntries.Where(entry => !entry.IsPatch);
			nonPatches.AddRange(entries);
			
			var patchEntries = new List<InstanceEntry>(indexEntries.Count - nonPatches.Count);
			IEnumerable<InstanceEntry> patches = indexEntries.Where(entry =>entry.IsPatch);
			patchEntries.AddRange(patches);
			
			foreach (InstanceEntry patchEntry in patchEntries)
			{
				dataIndex.FixUnknownPrePatchSize(patchEntry);
			}

			// FindInSortedList searches on PrePatchThumbprint, so this sort must come first; a
			// non-negative result means a match.
			DataIndex.SortEntriesByPrePatch(patchEntries);

			nonPatches.RemoveAll(entry => patchEntries.FindInSortedList(patch => entry.Thumbprint.CompareTo(patch.PrePatchThumbprint)) >= 0);
			
			// A patch survives only when no other patch names it as its pre-patch.
			IEnumerable<InstanceEntry> newPatches = patchEntries
				.Select(patchEntry => new
				{
					patchEntry,
					patchIndex=patchEntries.FindInSortedList(patch => patchEntry.Thumbprint.CompareTo(patch.PrePatchThumbprint))
				})
				.Where(a => a.patchIndex < 0)
				.Select(a => a.patchEntry);
			nonPatches.AddRange(newPatches);
			
			patchEntries.Clear();
			nonPatches.TrimExcess();
			return nonPatches;
		}
	}
}
