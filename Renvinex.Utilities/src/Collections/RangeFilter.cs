using System.Collections.Generic;

namespace Renvinex.Utilities.Collections
{
    /// <summary>
    /// A set of ids given as single ids and inclusive ranges; tells whether an id lies in one.
    /// </summary>
    public class RangeFilter
    {
        private readonly List<(long start, long end)> ranges = new List<(long start, long end)>();

        public int Count => ranges.Count;

        public void AddRange(long id)
        {
            AddRange(id, id);
        }

        public void AddRange(long startId, long endId)
        {
            ranges.Add(startId <= endId ? (startId, endId) : (endId, startId));
        }

        public bool Contains(long id)
        {
            foreach (var (start, end) in ranges)
            {
                if (start <= id && id <= end)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
