using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  /// <summary>
  /// Value 1 is unused: OnceOff is 2 and AfterEachBackup is 3.
  /// </summary>
  public enum IntegrityCheckSchedule
  {
    None = 0,
    OnceOff = 2,
    AfterEachBackup = 3,
    // Members used by the servers' code: no schedule is None under another name.
    Disabled = None
  }
}
