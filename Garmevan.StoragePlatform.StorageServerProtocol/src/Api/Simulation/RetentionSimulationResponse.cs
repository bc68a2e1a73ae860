/*
 * Wraps the processed restore points together with the earliest and latest dates. It also gives
 * day strings for all points, for retained points and for points flagged ToHsm.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.Simulation
{
    public class RetentionSimulationResponse
    {
        public List<RetentionSimulationRequest.RestorePoint> RestorePoints { get; }
        public DateTime MaxDate { get; }
        public DateTime MinDate { get; }
        public IEnumerable<string> DatesWithRestorePoints { get; }
        public IEnumerable<string> DatesWithRetains { get; }
        public IEnumerable<string> DatesWithHsm { get; }
        
        public RetentionSimulationResponse(List<RetentionSimulationRequest.RestorePoint> restorePoints)
        {
            RestorePoints = restorePoints;
            // Min and Max throw on an empty list, so both fall back to DateTime's default value.
            MinDate = restorePoints.Count > 0 ? restorePoints.Min(x => x.Date) : default(DateTime);
            MaxDate = restorePoints.Count > 0 ? restorePoints.Max(x => x.Date) : default(DateTime);
            // These are lazy queries over the same list, evaluated when enumerated, so they
            // reflect the flags at that moment. Duplicates are kept, so two points on one day give
            // the same string twice.
            DatesWithRestorePoints = restorePoints.Select(x => x.Date.ToString("yyyy-MM-dd"));
            DatesWithRetains = restorePoints.Where(x => x.Retain).Select(x => x.Date.ToString("yyyy-MM-dd"));
            DatesWithHsm = restorePoints.Where(x => x.ToHsm).Select(x => x.Date.ToString("yyyy-MM-dd"));
        }
    }
}
