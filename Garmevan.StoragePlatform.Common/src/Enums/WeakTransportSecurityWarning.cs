/*
 * Four responses to weak transport security, numbered 0 to 3 in the order Ignore, LogDebug,
 * LogWarning, Block. Each Description holds an underscore-joined key rather than spaced text.
 */
using System.ComponentModel;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum WeakTransportSecurityWarning
  {
    [Description("Ignore_the_use_of_weak_transport_security")]
    Ignore,
    [Description("Log_the_use_of_weak_transport_security_at_debug_level")]
    LogDebug,
    [Description("Log_the_use_of_weak_transport_security_at_warning_level")]
    LogWarning,
    [Description("Block_the_use_of_weak_transport_security")]
    Block,
  }
}
