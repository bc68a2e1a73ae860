using System;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;

namespace Garmevan.StoragePlatform.AccountServer.OtpServer
{
    /// <summary>A one-time passcode of a transaction (its code only as a hash).</summary>
    public class OtpInfo
    {
        /// <summary>Primary key.</summary>
        public int Id { get; set; }

        /// <summary>The transaction the passcode belongs to.</summary>
        public string TransactionId { get; set; }

        /// <summary>What the passcode is for.</summary>
        public OtpPurpose OtpPurpose { get; set; }

        /// <summary>How the passcode was delivered.</summary>
        public NotificationType DeliveryType { get; set; }

        /// <summary>The value the passcode is bound to (an e-mail address, or the id of a console user).</summary>
        public string DeliveryContact { get; set; }

        /// <summary>What <see cref="DeliveryContact"/> holds.</summary>
        public DeliveryContactType DeliveryContactType { get; set; }

        /// <summary>SHA-256 of the transaction and the passcode (hex).</summary>
        public string CodeHash { get; set; }

        /// <summary>When the passcode stops being valid (UTC).</summary>
        public DateTime ExpiresOn { get; set; }

        /// <summary>Failed checks so far.</summary>
        public int Attempts { get; set; }

        /// <summary>The passcode was checked and found right.</summary>
        public bool Verified { get; set; }

        /// <summary>The verified passcode was used up.</summary>
        public bool Used { get; set; }
    }
}
