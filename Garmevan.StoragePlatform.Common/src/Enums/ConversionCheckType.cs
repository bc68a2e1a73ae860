/*
 * States of a conversion check. None is 0 and so the default.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum ConversionCheckType
  {
    None = 0,
    IsAllowedOverride = 1,
    ConversionCheckDone = 2,
  }
}
