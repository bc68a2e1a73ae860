using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum OrphanDetection
  {
    /// <summary>
    /// Disabled is 0, so an unset value reads as Disabled.
    /// </summary>
    Disabled = 0,
    CheckOnly = 1, // determine the orphans, but don't touch them
    Repair = 2, // determine & delete the orphans
    // Members used by the servers' code.
    AutomaticFix,
    Detection
  }
}
