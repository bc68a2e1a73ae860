/*
 * Holds shared constant values: a timer interval, version thresholds, the installer event source
 * name and its event ids, telemetry dictionary keys, and HTTP header, method and content-type
 * strings.
 */
using System;

namespace Garmevan.StoragePlatform.Common
{
  public class SPConstants
  {
    public const int SHORT_TIMER_INTERVAL = 10;

    public const int ClientProtocolDataErasureSupportVersion = 70;

    public static readonly string SPEventSource = "Storage Platform Installer";

    public static readonly Version StorageAdminSupportVersion = new Version(18, 7);
    
    public const string SP_CONSOLE_APP_ID = "SPConsole";
    public const string TELEMETRY_APP_ID_KEY = "ClientAppId";
    public const string TELEMETRY_USER_AGENT_NAME_KEY = "UserAgentName";
    public const string TELEMETRY_USER_AGENT_VERSION_KEY = "UserAgentVersion";
    public const string ExposeErrorKeyName = "HttpExposeErrorDetails";

  }

  public class SPEventId
  {
    /// <summary>
    /// These are static readonly rather than const, so other assemblies read the value at run time
    /// instead of copying it in at build time.
    /// </summary>
    public static readonly int AddFirewallRule = 1;
    public static readonly int RemoveFirewallRule = 2;
  }

  public class HttpConstants
  {
    public const string Location = "Location";
    public const string POST = "POST";
    public const string ApplicationFormUrlEncoded = "application/x-www-form-urlencoded";
  }
}
