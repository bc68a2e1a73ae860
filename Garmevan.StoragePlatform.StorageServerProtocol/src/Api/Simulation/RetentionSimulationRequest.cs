/*
 * Body of a retention simulation call. It holds the criteria to apply and the restore points to
 * test, each point carrying the fields the retention engine reads and writes.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Retention;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.Simulation
{
    public class RetentionSimulationRequest
    {
        public RetentionCriteria Criteria { get; set; }
        public List<RestorePoint> RestorePoints { get; set; }
        
        public class RestorePoint : IRestorePoint
        {
            /// <summary>
            /// Points that omit a time zone default to UTC.
            /// </summary>
            public string IanaTimeZoneId { get; set; } = "UTC";
            public DateTime Date { get; set; }
            public bool IsRollup { get; set; }
            public DateTime? PatchedAgainst { get; set; }
            /// <summary>
            /// Retain and ToHsm are results: the controller resets them before processing, so
            /// values sent in are ignored.
            /// </summary>
            public bool Retain { get; set; }
            public DateTime? ToPatchAgainst { get; set; }
            public bool ToHsm { get; set; }
        }
    }
}
