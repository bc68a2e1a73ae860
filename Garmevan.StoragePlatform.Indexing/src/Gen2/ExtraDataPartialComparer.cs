/*
 * Orders ExtraData values by DataLength first, then by the first DataLength elements of Data, with
 * null sorting before any value; Equals and GetHashCode reuse that same view, so one shared
 * instance can serve as both a comparer and an equality comparer.
 */
using System;
using System.Collections.Generic;
using Renvinex.Utilities.Collections;

namespace Garmevan.StoragePlatform.Indexing.Gen2
{
	public class ExtraDataPartialComparer : Comparer<ExtraData>, IEqualityComparer<ExtraData>
	{
		private static ExtraDataPartialComparer instance;

		public static ExtraDataPartialComparer Instance
		{
			get { return instance ?? (instance = new ExtraDataPartialComparer()); }
		}

		public bool Equals(ExtraData x, ExtraData y)
		{
			return Compare(x, y) == 0;
		}

		public int GetHashCode(ExtraData obj)
		{
			unchecked
			{
				const int basis = (int)2166136261;
				const int prime = 16777619;

				int hash = basis;
				// Only the first DataLength elements are hashed, because Compare ignores anything
				// past them.
				for (int i = 0; i < obj.DataLength; i++)
					hash = (hash ^ obj.Data[i])*prime;

				hash += hash << 13;
				hash ^= hash >> 7;
				hash += hash << 3;
				hash ^= hash >> 17;
				hash += hash << 5;

				return hash;
			}
		}

		public override int Compare(ExtraData x, ExtraData y)
		{
			if (x == null)
			{
				if (y == null)
					return 0;
				return -1;
			}
			if (y == null)
				return 1;

			// Length decides first, e.g. length 3 sorts before length 5 regardless of contents.
			int result = x.DataLength.CompareTo(y.DataLength);
			if (result != 0)
				return result;

			result = x.Data.CompareTo(0, y.Data, 0, x.DataLength);

			return result;
		}
	}
}
