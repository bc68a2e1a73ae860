/*
 * Scan query outcome from 1 to 3. A value of 0 matches no member.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum ScanQueryResultType
  {
    Success = 1,
    Failed = 2,
    Canceled = 3,
  }
}
