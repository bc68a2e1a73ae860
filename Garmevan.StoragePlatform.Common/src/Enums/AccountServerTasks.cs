using System;
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  /// <summary>
  /// QueueTask is 0, which is the value any unset field of this type holds.
  /// </summary>
  [Flags]
  public enum AccountServerTasks
  {
    // Normal tasks:
    QueueTask = 0,

    AccountDelete = 10,
    UpdateSettingsOnSS = 20,
    
    // Group tasks
    AddGroup = 30

    // Large account maintenance
    ,ProcessAgentUpdate = 40,
    // Members used by the servers' code.
    DeployClientMaxVersion = 50,
    RemoveGroup = 60,
    UpdateBackupClient = 70

  }
}
