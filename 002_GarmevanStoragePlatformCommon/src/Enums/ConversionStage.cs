using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  /// <summary>
  /// Values are implicit from Pending 0 to Complete 7, so reordering changes each stage's number.
  /// </summary>
  public enum ConversionStage
  {
    Pending,
    PurgePartial,
    IntegrityCheck,
    ConvertFiles,
    ConvertIndexes,
    VerifyIndexes,
    CleanUp,
    Complete,
    // Members used by the servers' code.
    Completed,
    ConversionQuickIntegrity,
    ConversionQuickIntegrityDone,
    ConversionSetup,
    ConvertingFiles,
    ConvertingIndexes,
    ConvertingIndexesCleanup,
    ConvertingIndexesVerify,
    ExtendingPreAlloc,
    HandlingOldSnapshots,
    NotConverting,
    NotInProgress,
    NotSet,
    UpdatingLocalIndex
  }
}
