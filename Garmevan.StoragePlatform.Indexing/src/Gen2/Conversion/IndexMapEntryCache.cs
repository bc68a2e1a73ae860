/*
 * A dictionary of index map entries keyed by ExtraData under ExtraDataPartialComparer. It
 * remembers the last entry found or added, so a repeated lookup of the same key skips the hash
 * lookup.
 */
using System.Collections.Generic;
using Garmevan.StoragePlatform.Indexing.Gen3;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
	public class IndexMapEntryCache : Dictionary<ExtraData, IndexMapEntry>
	{
		private KeyValuePair<ExtraData, IndexMapEntry> lastEntry;

		public IndexMapEntryCache() : base(ExtraDataPartialComparer.Instance)
		{
		}

		public bool TryGetCachedEntry(ExtraData data, out IndexMapEntry indexMapEntry)
		{
			// A null Value means nothing is remembered yet. A miss leaves the remembered entry
			// unchanged.
			if ((lastEntry.Value != null) && ExtraDataPartialComparer.Instance.Equals(data, lastEntry.Key))
			{
				indexMapEntry = lastEntry.Value;
				return true;
			}

			if (TryGetValue(data, out indexMapEntry))
			{
				lastEntry = new KeyValuePair<ExtraData, IndexMapEntry>(data, indexMapEntry);
				return true;
			}

			return false;
		}

		public void AddEntry(ExtraData data, IndexMapEntry indexMapEntry)
		{
			// Dictionary.Add throws when a key is already present under the partial comparer.
			Add(data, indexMapEntry);
			lastEntry = new KeyValuePair<ExtraData, IndexMapEntry>(data, indexMapEntry);
		}
	}
}
