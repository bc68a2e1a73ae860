/*
 * Three settings, each with an underscore-joined Description key. DataNotShared and
 * SisOnAllBackups follow MaxSpeed (2) implicitly, as 3 and 4.
 */
namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum SisBehaviour
  {
    [System.ComponentModel.Description("Disabled")]
    Disabled = 0,

    [System.ComponentModel.Description("Minimum_Space")]
    MinSpace = 1,

    [System.ComponentModel.Description("Maximum_Speed")]
    MaxSpeed = 2,
    // Members used by the servers' code.
    DataNotShared,
    SisOnAllBackups
  }
}
