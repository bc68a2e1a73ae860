using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum BackupType
  {
    /// <summary>
    /// StagedBackup is 0, so an unset backup type reads as StagedBackup.
    /// </summary>
    StagedBackup = 0,
    StreamingBackup = 1,
    SnapshotBackup = 2,
    // Members used by the servers' code.
    FULL,
    INCREMENTAL,
    Snapshot
  }
}
