/*
 * Integrity check levels from None (0) to DataVerification (4). Only DataVerification carries a
 * Description, with spaced display text.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum IntegrityCheckLevel
  {
    None = 0,
    Quick = 1,
    Standard = 2,
    Full = 3,
    [Description("Data Verification")]
    DataVerification = 4
  }

}
