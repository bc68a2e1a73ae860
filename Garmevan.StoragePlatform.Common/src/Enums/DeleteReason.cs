using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum DeleteReason
  {
    /// <summary>
    /// Values are explicit, so members can be reordered without changing their numbers.
    /// </summary>
    AccountDeleted = 0,
    AccountMoved = 1,
    MirrorDisabled = 2,
    GroupMirroringDisabled = 3,
    AccountMoveCanceled = 4, // Account move canceled by user from GUI
    OrphanAccount = 5, // /AccountServerAdmin/CheckOrphanAccounts
    // Members used by the servers' code.
    FromBrowser,
    Move,
    Policy,
    Retention
  }
}
