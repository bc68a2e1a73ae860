using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A performance sample of a storage server
    /// </summary>
    public class TracePerformance
    {
        /// <summary>Gets/sets Primary key</summary>
        public long Id { get; set; }

        /// <summary>Gets/sets Key of the server</summary>
        public int ServerId { get; set; }

        /// <summary>Gets/sets When it was sampled</summary>
        public System.DateTime LogDateTime { get; set; }

        /// <summary>Gets/sets CPU use in percent</summary>
        public Nullable<int> CpuUsage { get; set; }

        /// <summary>Gets/sets Free disk space in MB</summary>
        public Nullable<long> FreeSpace { get; set; }
    }
}
