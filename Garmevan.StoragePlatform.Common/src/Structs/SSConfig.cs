using CookComputing.XmlRpc;
using Renvinex.Utilities.AppInsights;

namespace Garmevan.StoragePlatform.Common.Structs
{
  /// <summary>
  /// Server config that goes from a standard SS server via Group > AS to SAS.
  /// </summary>
  [XmlRpcMissingMapping(MappingAction.Ignore)]
  public struct SSConfig
  {
    /// <summary>
    /// See <see cref="PresetServerType"/>
    /// </summary>
    public int ServerType;

    [AppInsightsFormatAttribute(null, ", ", "", true, default(AppInsightMaskTypes), 0)]
    public Telemetry Telemetry;

    /// <summary>
    /// StorageStats is nullable, so it can be left null and is then omitted under the Ignore
    /// mapping.
    /// </summary>
    [AppInsightsFormatAttribute(null, ", ", "", true, default(AppInsightMaskTypes), 0)]
    public StorageStats? StorageStats;
  }
}
