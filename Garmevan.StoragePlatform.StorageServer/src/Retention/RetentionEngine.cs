using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Retention.Digesters;

namespace Garmevan.StoragePlatform.StorageServer.Retention
{
    /// <summary>
    /// Marks the restore points that an account's retention policy keeps (Retain) and, for each kept
    /// point, the kept point before it that it is to be patched against (ToPatchAgainst). The newest
    /// restore point is always kept; with no rule switched on, all are.
    /// </summary>
    public class RetentionEngine
    {
        private readonly RetentionCriteria criteria;
        private readonly StandardDigester digester;

        public RetentionEngine(RetentionCriteria criteria, StandardDigester digester)
        {
            this.criteria = criteria;
            this.digester = digester;
        }

        public Task Process(List<IRestorePoint> restorePoints) => Task.Run(() => Mark(restorePoints));

        private void Mark(List<IRestorePoint> restorePoints)
        {
            List<IRestorePoint> ordered = restorePoints.OrderBy(point => point.Date).ToList();
            if (ordered.Count == 0)
            {
                return;
            }

            HashSet<IRestorePoint> kept = criteria.IsEmpty
                ? new HashSet<IRestorePoint>(ordered)
                : new HashSet<IRestorePoint>(digester.Digest(ordered));
            kept.Add(ordered[ordered.Count - 1]);

            IRestorePoint previous = null;
            foreach (IRestorePoint point in ordered)
            {
                point.Retain = kept.Contains(point);
                point.ToHsm = false;
                point.ToPatchAgainst = null;
                if (point.Retain)
                {
                    point.ToPatchAgainst = previous?.Date;
                    previous = point;
                }
            }
        }
    }
}
