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
    // Members used by the servers' code. An account that is not converting holds 0, the stage at
    // which BaseClientRequest lets legacy clients in; ConvertData starts from it and compares the
    // stages after it by value, in the order a conversion runs through them: its stage names are
    // the stages above, one for one.
    NotInProgress = Pending,
    NotConverting = Pending,
    Completed = Complete,
    ConversionSetup = PurgePartial,
    ConversionQuickIntegrity = IntegrityCheck,
    ConvertingFiles = ConvertFiles,
    ConvertingIndexes = ConvertIndexes,
    ConvertingIndexesVerify = VerifyIndexes,
    ConvertingIndexesCleanup = CleanUp,
    ConversionQuickIntegrityDone = Complete,
    ExtendingPreAlloc = Complete + 1,
    HandlingOldSnapshots,
    NotSet,
    UpdatingLocalIndex
  }
}
