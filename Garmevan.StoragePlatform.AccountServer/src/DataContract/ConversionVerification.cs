using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Whether a backup account can be converted to a later data format (group.CanConvertAccount).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ConversionVerification
    {
        /// <summary>True when the conversion is allowed.</summary>
        public bool IsAllowed { get; set; }

        /// <summary>Why the conversion is not allowed; empty or null when no reason is known.</summary>
        public string[] NotAllowedReasons { get; set; }
    }
}
