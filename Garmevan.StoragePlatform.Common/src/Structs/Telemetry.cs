using System;
using System.Linq;
using CookComputing.XmlRpc;
using System.Runtime.Serialization;
using Renvinex.Utilities.AppInsights;
using static Renvinex.Utilities.Platform.OSInfo;

namespace Garmevan.StoragePlatform.Common.Structs
{
    /// <summary>
    /// Represents a record of the server's platform data
    /// </summary>
    [Serializable]
    [DataContract, XmlRpcMissingMapping(MappingAction.Ignore)]
    public struct Telemetry
    {
        /// <summary>
        /// Marked as a data member so it is carried by data-contract serialization; XML-RPC ignores
        /// any member missing from the payload.
        /// </summary>
        [DataMember]
        public string Address;

        /// <summary>
        /// Logged as a single line, with items separated by a comma and a space.
        /// </summary>
        [DataMember, AppInsightsFormat(formatInline: true, itemSeparator: ", ")]
        public SPOperatingSystem OperatingSystem;

        [DataMember, AppInsightsFormat(formatInline: true, itemSeparator: ", ")]
        public Processor Processor;

        [DataMember, AppInsightsFormat(formatInline: true, itemSeparator: ", ")]
        public Resources Resources;

        [DataMember]
        public DateTime StartDate;

        /// <summary>
        /// Only the first eight characters stay readable when logged to telemetry; the rest is
        /// masked.
        /// </summary>
        [DataMember, AppInsightsFormat(maskType: AppInsightMaskTypes.KEEP_FIRST, maskedChars: 8)]
        public string ServerGuid;

        [DataMember]
        public string Version;

        [DataMember]
        public string DotNetVersion;

        /// <summary>
        /// The only accepted values are
        ///  378389	.NET Framework 4.5 if the Version is from a registry value like
        ///  378675	.NET Framework 4.5.1 if the Version is from a registry value like
        ///  379893	.NET Framework 4.5.2 if the Version is from a registry value like
        ///  393295	.NET Framework 4.6 if the Version is from a registry value like
        ///  393297	.NET Framework 4.6.0 if the Version is from a registry value like
        ///  394254	.NET Framework 4.6.1 if the Version is from a registry value like
        ///  394802	.NET Framework 4.6.2 if the Version is from a registry value like
        ///  460798	.NET Framework 4.7 if the Version is from a registry value like
        ///  460805	.NET Framework 4.7.0 if the Version is from a registry value like
        ///  461308	.NET Framework 4.7.1 if the Version is from a registry value like
        ///  P!=0	.NET 5.*  if the Version is from an src/global.json
        /// </summary>
        [DataMember]
        public int? DotNetRelease;

        /// <summary>
        /// Optional, so a record with no errors still deserializes.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Errors;

        [DataMember]
        public string DriveFormats;

    }
}
