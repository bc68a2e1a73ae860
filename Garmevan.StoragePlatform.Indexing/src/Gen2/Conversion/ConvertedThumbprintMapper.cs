/*
 * Maps each file thumbprint to its replacement through a dictionary passed in by the caller. When
 * a thumbprint has no entry, it throws an ApplicationException that names it.
 */
using System;
using System.Collections.Generic;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
	public class ConvertedThumbprintMapper : IThumbprintMapper
	{
		/// <summary>
		/// The dictionary is held by reference, so lookups see entries the caller adds later.
		/// </summary>
		private readonly IDictionary<Thumbprint, Thumbprint> legacyHashMap;

		public ConvertedThumbprintMapper(IDictionary<Thumbprint, Thumbprint> legacyHashMap)
		{
			this.legacyHashMap = legacyHashMap;
		}

		public Thumbprint GetMappedThumbprint(Thumbprint thumbprint)
		{
			if (!this.legacyHashMap.TryGetValue(thumbprint, out var mappedThumbprint))
				throw new ApplicationException(
					"File thumbprint could not be found in the legacy hash map: {0}".FormatWith(thumbprint));
			return mappedThumbprint;
		}
	}
}
