using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
    public enum ActivityType
    {
      /// <summary>
      /// Values are implicit and count up from 0, so inserting a member shifts every later value.
      /// </summary>
      NotLoggedIn,
      Unknown,
      LoggedIn,
      RollUp,
      Backup,
      Restore,
      Mirror,
      AccountMove,
      IntegrityCheck,
      SpeedTest,
      AccountDelete,
      AccountMaintenance,
      BriefCase,
      HsmToTape,
      Search,
      SnapshotImport,
      SnapshotExport,
      RestoreExport = 16,
      /// <summary>
      /// Implicit numbering resumes after the explicit 16, so BackupFinalisation is 17 and the
      /// members after it are 18 onward.
      /// </summary>
      BackupFinalisation,
      ManageSmallFiles,
      RestoreFromTape,
      Update,
      Hsm,
      DataConversion,
      AccountAttachment,
      Archive,
      SnapshotUpload,
      DataVerification,
      MalwareScan,
      MalwareDataAction,
      GlobalSync

    }
}
