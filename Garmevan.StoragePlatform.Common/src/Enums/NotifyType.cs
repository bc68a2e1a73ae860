/*
 * Notification channels, each with Description text. TelephoneAndEmail is 3, the sum of Telephone
 * (1) and Email (2), although the enum has no Flags attribute.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum NotifyType
  {
    [Description("None")]
    None = 0,

    [Description("Telephone")]
    Telephone = 1,

    [Description("Email")]
    Email = 2,

    [Description("Telephone and Email")]
    TelephoneAndEmail = 3,

    [Description("Website")]
    Website = 4
  }
}
