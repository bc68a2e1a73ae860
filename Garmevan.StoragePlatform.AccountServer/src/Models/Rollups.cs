using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A rollup of a backup account
    /// </summary>
    public class Rollups
    {
        /// <summary>Gets/sets Primary key</summary>
        public long Id { get; set; }

        /// <summary>Gets/sets Key of the account</summary>
        public int AccountId { get; set; }

        /// <summary>Gets/sets When the rollup ran</summary>
        public System.DateTime RollupDateTime { get; set; }

        /// <summary>Gets/sets Size rolled up</summary>
        public Nullable<long> Size { get; set; }
    }
}
