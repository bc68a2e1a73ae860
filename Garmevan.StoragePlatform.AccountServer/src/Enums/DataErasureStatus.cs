namespace Garmevan.StoragePlatform.AccountServer.Enums
{
    /// <summary>State of a data erasure request.</summary>
    public enum DataErasureStatus
    {
        /// <summary>The request was created.</summary>
        Created = 0,

        /// <summary>The request was approved.</summary>
        Approved = 1
    }
}
