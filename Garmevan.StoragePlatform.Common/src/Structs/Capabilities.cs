namespace Garmevan.StoragePlatform.Common.Structs
{
    /// <summary>
    /// The capability strings are matched by exact text, so changing or removing one changes what
    /// is advertised.
    /// </summary>
    public class Capabilities
    {
        /// <summary>
        /// Common set of capabilities supported by all levels of AccountServer throughout Capabilities history.
        /// </summary>
        public static readonly string[] AccountServerCapabilities = new[]
        {
            "Auth.TenantUsers", // AccountServer supports user at tenant level
            "Auth.SwitchClassicUserToTenant",
            "StoragePool.ChangePassword",
            "Retention.Granular",
            "Regions",
            "MirrorPriority",
            "AccessUser.Disable",
            "XmlRpcPaging"
        };

        /// <summary>
        /// Common set of capabilities supported by all levels of StorageServer throughout Capabilities history.
        /// </summary>
        public static readonly string[] StorageServerCapabilities = new string[]
        {
        };
    }
}
