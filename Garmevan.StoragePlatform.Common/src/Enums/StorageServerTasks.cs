/*
 * Storage server task kinds, written as plain int values with no Flags attribute. A family of
 * related tasks shares a base digit, and each variant appends zeros. Implicit members continue
 * after the largest value, and a second block of aliases gives more names to values that already
 * exist.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  // NOTE: Do not assign values to these in the usual way!; start numbering at 1 and work in powers of 10!
  public enum StorageServerTasks
  {
    // Normal tasks:
    QueueTask = 0, 
    /// <summary>
    /// Families in practice: RollUp 3 and Hsm 30; Backup 4 and FinalizeBackup 40; Restore 5,
    /// RestoreLive 50 and AnalyseData 500; Mirror 6 through ImportIndexFiles 60000.
    /// </summary>
    RollUp = 3,
    Hsm = 30,
    Backup = 4,
    FinalizeBackup = 40,
    Restore = 5,
    RestoreLive = 50,
    AnalyseData = 500,
    Mirror = 6,
    MirrorRestore = 60,
    MirrorReceiveCatchup = 600,
    AccountCopy = 6000,
    ImportIndexFiles = 60000,
    AccountMove = 7,
    IntegrityCheck = 8,
    SpeedTest = 9,
    /// <summary>
    /// AccountDelete 10 and DeleteMirroredAccounts 100 form one family. 11 runs through 110 up to
    /// 1100000. CloudSend 130 and CloudRetrieve 1300 extend 13, which no member takes itself.
    /// </summary>
    AccountDelete = 10,
    DeleteMirroredAccounts = 100,
    AccountUpgrade = 11,
    Upgrade = 110,
    CleanupSIS = 1100,
    CreateBuckets = 11000,
    BackupPurgePartial = 110000,
    ArchivePurgePartial = 1100000,
    BriefCase = 12,
    CloudSend = 130,
    CloudRetrieve = 1300,
    Search = 14,
    BackupSnapshotImport = 15,
    RestoreSnapshot = 16, 
    ManageSmallFiles = 18,
    CalcDiskFootprint = 19,
    ConvertData = 22, 
    AttachAccount = 23, 
    FinalizeArchive = 24,
    DataVerification = 26,
    MalwareScan = 27,
    MalwareDataAction = 28,
    BackupSnapshotSend = 35,
    AccountTask = 36,
    DataErasure = 37,
    MergeAccount = 38,

    // Huge tasks
    StubGlobalFiles = 11000000,
    SyncGlobalFiles = 110000000,
    // Members used by the servers' code.
    AccountCreate,
    /// <summary>
    /// Implicit values here continue from SyncGlobalFiles (110000000): AccountCreate is 110000001,
    /// this member is 110000002, and so on up to VirtualRestore at 110000017.
    /// </summary>
    AccountTaskController,
    BackupSanityCheck2,
    ChangeOwnership,
    CloudIndexValidation,
    ConvertAccount,
    ConvertGen3Account,
    CopyReceive,
    CopySend,
    Gen2DataConversion,
    MirrorNoMore,
    MirrorRestoreController,
    QueueRemoteTask,
    RestoreRemote,
    UpgradeAccountFormat,
    UpgradeLegacy,
    VirtualRestore,
    // Other names of the tasks above, as the servers' code queues and reads them.
    BackupFinalise = FinalizeBackup,
    BackupSnapFinalise = FinalizeBackup,
    BackupSnapPurge = BackupPurgePartial,
    BackupSnapAppend = BackupSnapshotImport,
    ColdSnapImport = BackupSnapshotImport,
    RestoreSnapNew = RestoreSnapshot,
    BackupSnapshotRestore = RestoreSnapshot,
    Integrity = IntegrityCheck,
    MoveAccount = AccountMove,
    Delete = AccountDelete,
    DeleteAccount = AccountDelete,
    Rollup = RollUp,
    HsmExport = Hsm,
    MalwareScanDataAction = MalwareDataAction,
    AccountDataErasure = DataErasure,
    ArchiveFinalise = FinalizeArchive,
    ArchivePurge = ArchivePurgePartial,
    AccountConfigure = AttachAccount,
    GlobalSync = SyncGlobalFiles,
    RemoveSmallFileSpace = ManageSmallFiles,
    SmallFileContainerRebuild = ManageSmallFiles

  }
}
