using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A detail of an analysis
    /// </summary>
    public class AnalysisInfos
    {
        /// <summary>Gets/sets Primary key</summary>
        public long Id { get; set; }

        /// <summary>Gets/sets Key of the analysis</summary>
        public long AnalysisId { get; set; }

        /// <summary>Gets/sets Name of the detail</summary>
        public string Name { get; set; }

        /// <summary>Gets/sets Value of the detail</summary>
        public string Value { get; set; }
    }
}
