namespace Garmevan.StoragePlatform.AccountServer.Enums
{
    /// <summary>A change recorded in the audit of a data erasure request.</summary>
    public enum DataErasureAuditAction
    {
        /// <summary>The request was created.</summary>
        Created = 0,

        /// <summary>The status of the request changed.</summary>
        StatusChanged = 1
    }
}
