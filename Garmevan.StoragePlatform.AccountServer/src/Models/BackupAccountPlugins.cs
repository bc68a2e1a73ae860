using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A plugin (feature) allocated to a backup account
    /// </summary>
    public class BackupAccountPlugins
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the account</summary>
        public int BackupAccountId { get; set; }

        /// <summary>Gets/sets Key of the plugin</summary>
        public int PluginId { get; set; }
    }
}
