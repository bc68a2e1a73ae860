/*
 * Restore kinds 0 to 9. Several carry Description display text for names that need spaces or
 * parentheses.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum RestoreType
  {
    ClientRestore = 0,
    RemoteRestore = 1,
    TaskFileRestore = 2,
    SnapshotRestore = 3,
    [Description("InstantData (Temporary)")]
    InstantDataTemporary = 4,
    [Description("InstantData (Permanent)")]
    InstantDataPermanent = 5,
    HSMRestore = 6,
    [Description("Full System Recovery")]
    FullSystemRecovery = 7,
    [Description("Local Copy Restore")]
    LocalCopyRestore = 8,
    InstantDataService = 9,
    // Members used by the servers' code.
    Alternate,
    Folder,
    Gen2FullSystemRecovery,
    Gen2PermanentRecovery,
    Normal,
    TemporaryRestore
  }
}
