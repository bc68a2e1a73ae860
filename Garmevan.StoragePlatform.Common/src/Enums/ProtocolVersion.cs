using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  /// <summary>
  /// Protocol to send/receive to/from.
  /// NOTE: WCF configs don't allow supporting IPv4 differently on servers and clients so the configuration of the server decides.
  /// </summary>
  public enum ProtocolVersion
  {
    /// <summary>
    /// IPv4 is 0, the value an unset field holds; All is 2.
    /// </summary>
    IPv4,
    IPv6,
    All
  }
}
