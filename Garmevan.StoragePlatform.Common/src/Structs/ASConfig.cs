namespace Garmevan.StoragePlatform.Common.Structs
{
  using CookComputing.XmlRpc;
  using Renvinex.Utilities.AppInsights;

  /// <summary>
  /// With MappingAction.Ignore, XML-RPC.NET skips null or absent members instead of failing on
  /// them.
  /// </summary>
  [XmlRpcMissingMapping(MappingAction.Ignore)]
  public struct ASConfig
  {
    /// <summary>
    /// ServerType is nullable, so it can be left null and omitted under the Ignore mapping.
    /// </summary>
    public int? ServerType;

    public LicenceAllocation[] LicenceAllocation;

    public ClientVersion[] ClientVersion;

    public ClientPlatform[] ClientPlatform;

    public ClientVM[] ClientVM;

    public AccountActivity[] AccountActivity; // At least one passing as null will fail

    public Telemetry Telemetry;

    public FeatureUsage[] FeatureUsage;

    public SqlVersion SqlVersion;

    /// <summary>
    /// Filter out release type + / - informed releases
    /// </summary>
    public string SPReleaseType;
  }
} 
