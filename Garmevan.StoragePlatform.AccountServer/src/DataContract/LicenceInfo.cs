using System;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>The licence of the account server, as its last check-in with the licence server gave it.</summary>
    public class LicenceInfo
    {
        /// <summary>Customer the licence is registered to.</summary>
        public string CustomerName { get; set; }

        /// <summary>Accounts the licence allows.</summary>
        public int MaxAccounts { get; set; }

        /// <summary>Storage in GB the licence allows (-1: no limit).</summary>
        public int MaxAllocationGB { get; set; }

        /// <summary>Expiry of the licence.</summary>
        public DateTime ExpiryDate { get; set; }

        /// <summary>Expiry of the report server licence.</summary>
        public DateTime RSExpiryDate { get; set; }

        /// <summary>URL of the activation web site.</summary>
        public string WebAccessUrl { get; set; }

        /// <summary>Kind of activation (for example "Full").</summary>
        public string ActivationType { get; set; }

        /// <summary>Backup accounts in use.</summary>
        public int Accounts { get; set; }
    }
}
