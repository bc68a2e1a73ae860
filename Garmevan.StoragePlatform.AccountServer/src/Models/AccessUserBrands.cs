using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Links a console user to a brand
    /// </summary>
    public class AccessUserBrands
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the user</summary>
        public int AccessUserId { get; set; }

        /// <summary>Gets/sets Id of the brand</summary>
        public string BrandId { get; set; }
    }
}
