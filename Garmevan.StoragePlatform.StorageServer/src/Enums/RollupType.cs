namespace Garmevan.StoragePlatform.StorageServer.Enums
{
    /// <summary>
    /// Indicates the account's roll up execution plan.
    /// </summary>
    public enum RollupType
    {
        /// <summary>
        /// Unknown roll up type, see RollUpHelper.GetRollupType()
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Legacy Expiry Rules
        /// </summary>
        Gen1 = 1,
        
        /// <summary>
        /// Storage days optmised rule
        /// </summary>
        Gen2 = 2,
        
        /// <summary>
        /// Retention frequencies enabled
        /// </summary>
        Gen3 = 3,
        
        /// <summary>
        /// Infinite Retention
        /// </summary>
        Gen3RetentionEnabled = 4
    }
}
