using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A feature used in an analysed backup or restore
    /// </summary>
    public class AnalysisFeatures
    {
        /// <summary>Gets/sets Primary key</summary>
        public long Id { get; set; }

        /// <summary>Gets/sets Key of the analysis</summary>
        public long AnalysisId { get; set; }

        /// <summary>Gets/sets Key of the plugin (feature)</summary>
        public int PluginId { get; set; }
    }
}
