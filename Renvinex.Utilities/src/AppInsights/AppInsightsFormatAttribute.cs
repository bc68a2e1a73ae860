using System;

namespace Renvinex.Utilities.AppInsights
{
    /// <summary>How a value is masked when it is sent as telemetry.</summary>
    public enum AppInsightMaskTypes
    {
        /// <summary>Sent as it is.</summary>
        NONE,
        /// <summary>Only the first <see cref="AppInsightsFormatAttribute.MaskedChars"/> characters stay readable.</summary>
        KEEP_FIRST
    }

    /// <summary>
    /// How a field or property is written into telemetry: under its name or another, its items on
    /// one line or one a line, and masked or not.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct)]
    public class AppInsightsFormatAttribute : Attribute
    {
        public AppInsightsFormatAttribute(string name = null, string itemSeparator = "\n", string nameSeparator = "=", bool formatInline = false,
            AppInsightMaskTypes maskType = AppInsightMaskTypes.NONE, int maskedChars = 0)
        {
            Name = name;
            ItemSeparator = itemSeparator;
            NameSeparator = nameSeparator;
            FormatInline = formatInline;
            MaskType = maskType;
            MaskedChars = maskedChars;
        }

        /// <summary>The name in telemetry; null for the member's own.</summary>
        public string Name { get; }

        /// <summary>Between the items of a value that has several.</summary>
        public string ItemSeparator { get; }

        /// <summary>Between an item's name and its value.</summary>
        public string NameSeparator { get; }

        /// <summary>The items are written on one line.</summary>
        public bool FormatInline { get; }

        public AppInsightMaskTypes MaskType { get; }

        /// <summary>With <see cref="AppInsightMaskTypes.KEEP_FIRST"/>: how many characters stay readable.</summary>
        public int MaskedChars { get; }
    }
}
