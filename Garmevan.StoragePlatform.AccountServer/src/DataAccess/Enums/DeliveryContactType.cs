namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Enums
{
    /// <summary>How a one-time passcode is delivered.</summary>
    public enum DeliveryContactType
    {
        /// <summary>By e-mail.</summary>
        Email = 0,

        /// <summary>By text message (through the licence server).</summary>
        Sms = 1
    }
}
