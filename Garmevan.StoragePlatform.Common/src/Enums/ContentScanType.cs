/*
 * Scan kinds. Malware is 1, so a zero value names no member.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum ContentScanType
  {
    Malware = 1,
  }
}
