using Garmevan.StoragePlatform.AccountServer.Models;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Contains details about a plugin or feature
    /// </summary>
    public class Features
    {
        /// <summary>Primary key for <see cref="Features"/>.</summary>
        public int Id { get; set; }

        /// <summary>Description shown in reports</summary>
        public string Description { get; set; }
    
        /// <summary>
        /// Shortname corresponding to Short Style Name and LicItemNr in entitlements.xml
        /// <para>Module Name</para>
        /// </summary>        
        public string ShortName { get; set; }
    
        /// <summary>Licensing reference for product - used with <c>IsPlugin</c> or <c>IsFeature</c></summary>
        public int LicenceNr { get; set; }
    
        /// <summary>Indicates a plugin - allow allocations in database</summary>
        public bool IsPlugin { get; set; }
    
        /// <summary>Indictes a feature - does not allow allocations in database</summary>
        public bool IsFeature { get; set; }
    }
}
