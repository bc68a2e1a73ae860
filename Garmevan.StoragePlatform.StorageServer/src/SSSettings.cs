using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;
using Renvinex.Utilities.Settings.Attributes;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Settings of the storage server, stored in the Settings.xml of its settings folder
    /// (SettingsManager.Load&lt;SSSettings&gt;). The shared settings come from CommonSettings.
    /// </summary>
    public class SSSettings : CommonSettings
    {
        public SSSettings()
        {
            PublicPort = 8443;
            // Like the folders of CommonSettings, the import and export folders default to sub
            // folders of the settings folder; the snapshot tasks compare paths with them.
            string root = Renvinex.Utilities.Settings.SettingsManager.SettingsFolder;
            RestoreExportFolder = System.IO.Path.Combine(root, "RestoreExport");
            SnapshotImportFolder = System.IO.Path.Combine(root, "SnapshotImport");
            HsmImportFolder = System.IO.Path.Combine(root, "HsmImport");
            HsmExportFolder = System.IO.Path.Combine(root, "HsmExport");
        }

        #region Storage

        /// <summary>Folders that hold the account folders (&lt;volume&gt;/&lt;AccountGuid&gt;).</summary>
        public string[] StorageVolumes { get; set; } = new string[0];

        [DefaultValue(1)]
        public int StorageVolumeMinFreeSpaceGB { get; set; } = 1;

        [DefaultValue(90)]
        public int DiskPercentFullWarning { get; set; } = 90;

        [DefaultValue(0)]
        public int DiskPercentFullCleanUpTrigger { get; set; }

        public bool GlobalStorageMayContainPatches { get; set; }

        [DefaultValue(true)]
        public bool CacheDataIndexes { get; set; } = true;

        [DefaultValue(true)]
        public bool CalculateOnDiskFootprint { get; set; } = true;

        public bool CleanUpUsingBackgroundIO { get; set; }

        /// <summary>Data files of at least this many bytes keep their chunk index at the end.</summary>
        [DefaultValue(1048576L)]
        public long ChunkIndexThreshold { get; set; } = 1048576L;

        [DefaultValue(4096L)]
        public long SmallFileThreshold { get; set; } = 4096L;

        [DefaultValue(1024L)]
        public long SmallFileOverspill { get; set; } = 1024L;

        [DefaultValue(1048576)]
        public int SmallFileContainerReadBufferSize { get; set; } = 1048576;

        public bool SmallFileContainerImportBackgroundIO { get; set; }

        [DefaultValue(64L)]
        public long PreAllocationChunkSizeMB { get; set; } = 64L;

        [DefaultValue(1048576)]
        public int MaxBytesPerRead { get; set; } = 1048576;

        public OrphanDetection OrphanDetectionAfterBackup { get; set; }

        public OrphanDetection OrphanDetectionAfterMirror { get; set; }

        [DefaultValue(104857600L)]
        public long OrphanDetectionRepairThreshold { get; set; } = 104857600L;

        [DefaultValue(10)]
        public int MaxICHealthCheck { get; set; } = 10;

        #endregion

        #region Backup and restore

        [DefaultValue(60)]
        public int BackupLoginTimeout { get; set; } = 60;

        public bool CancelBackupOnOverLimit { get; set; }

        [DefaultValue(4)]
        public int MaxConcurrentBackupFinalize { get; set; } = 4;

        public bool QueueBackupAnalysisInAccount { get; set; }

        [DefaultValue(true)]
        public bool RestoreAsyncStreamsEnabled { get; set; } = true;

        [DefaultValue(4)]
        public int MaxAsyncStreamsPerChain { get; set; } = 4;

        /// <summary>Compression format (Renvinex CompressionFormat value) of restored data.</summary>
        [DefaultValue((byte)2)]
        public byte RestoreCompressionFormat { get; set; } = 2;

        [DefaultValue(2)]
        public int RestoreCompressionThreads { get; set; } = 2;

        public string RestoreExportFolder { get; set; }

        public string SnapshotImportFolder { get; set; }

        [DefaultValue(300)]
        public int InstantDataIdleTimeout { get; set; } = 300;

        public bool InstantDataAsyncStreamsEnabled { get; set; }

        public bool InstantDataFileSystemCachingEnabled { get; set; }

        [DefaultValue(1)]
        public int ActivityRatePeriod { get; set; } = 1;

        public bool FilterVerboseEvents { get; set; }

        /// <summary>Time of the last long-poll of the event channel by the account server.</summary>
        public DateTime CallbackChannelLastActivity { get; set; }

        #endregion

        #region Roll-up

        public TimeSpan RollupScheduleStart { get; set; }

        public TimeSpan RollupScheduleStop { get; set; }

        public DateTime LastRollupTime { get; set; }

        public bool PatchBetweenRollUps { get; set; }

        /// <summary>Most links a patch chain may have (further limited by the memory).</summary>
        [DefaultValue(1000)]
        public int MaxPatchChainLength { get; set; } = 1000;

        [DefaultValue(true)]
        public bool RollUpAsyncStreamsEnabled { get; set; } = true;

        public bool RollUpFileSystemCachingEnabledForPatches { get; set; }

        public bool ProhibitConcurrentBackupsAndRollups { get; set; }

        public bool ProhibitConcurrentRestoreAndRollups { get; set; }

        public bool ProhibitConcurrentMirrorAndRollups { get; set; }

        public bool ProhibitConcurrentDataVerificationAndRollups { get; set; }

        #endregion

        #region Data conversion

        public bool ConvertPatchesAsBaseFiles { get; set; }

        public bool ConvertPatchesBetweenRollUps { get; set; }

        public bool ConvertDataWithHighCompression { get; set; }

        [DefaultValue(true)]
        public bool MakeBackupCopyBeforeConvert { get; set; } = true;

        public bool RestoreBackupCopyIfConvertingAgain { get; set; }

        [DefaultValue(true)]
        public bool VerifyConvertedBackups { get; set; } = true;

        #endregion

        #region Mirror

        public bool MirroringEnabled { get; set; }

        /// <summary>Host of the mirror server; may carry its port as host:port.</summary>
        public string MirrorIP { get; set; }

        [DefaultValue((ushort)8443)]
        public ushort MirrorPort { get; set; } = 8443;

        /// <summary>host:port of the mirror server, or empty when none is set.</summary>
        [XmlIgnore]
        public string MirrorIPAndPort =>
            string.IsNullOrEmpty(MirrorIP) ? string.Empty : MirrorIP.Contains(":") ? MirrorIP : MirrorIP + ":" + MirrorPort;

        public string MirrorUser { get; set; }

        [Encrypted]
        public string MirrorPassword { get; set; }

        public string MirrorServerGuid { get; set; }

        /// <summary>CSV of name=base64(SHA1(password)) pairs that may mirror to this server.</summary>
        public string MirrorAccounts { get; set; }

        public bool MirrorAllowAdminAccount { get; set; }

        public bool MirrorAllowMirrorAccounts { get; set; }

        public bool MirrorAlwaysQueueEvent { get; set; }

        [DefaultValue(2)]
        public int MirrorControllerVersion { get; set; } = 2;

        public string MirrorSchedule { get; set; }

        [DefaultValue(60)]
        public int MirrorScheduleInterval { get; set; } = 60;

        public TimeSpan MirrorScheduleStart { get; set; }

        public TimeSpan MirrorScheduleStop { get; set; }

        public string MirrorSpeedLimits { get; set; }

        public string MirrorSpeedLimitSchedule { get; set; }

        [DefaultValue(3)]
        public int MirrorRetries { get; set; } = 3;

        [DefaultValue(60)]
        public int MirrorPauseBetweenRetries { get; set; } = 60;

        [DefaultValue(0)]
        public int MirrorWaitDaysBeforeCopy { get; set; }

        public DateTime LastMirrorTime { get; set; }

        public bool IntegrityCheckAfterMirror { get; set; }

        [DefaultValue(3)]
        public int MoveRetryLimit { get; set; } = 3;

        public string NonSecurePublicIp { get; set; }

        #endregion

        #region HSM

        public bool HsmEnabled { get; set; }

        public string HsmImportFolder { get; set; }

        public string HsmExportFolder { get; set; }

        public HsmFormat HsmExportFormat { get; set; }

        #endregion

        #region Cloud stubs of global files

        public StorageProvider[] StorageProviders { get; set; }

        public string DefaultStorageProviderId { get; set; }

        public bool StubGlobalFilesEnabled { get; set; }

        [DefaultValue(30)]
        public int StubGlobalFileAge { get; set; } = 30;

        [DefaultValue(1048576L)]
        public long StubGlobalMinFileSize { get; set; } = 1048576L;

        [DefaultValue(long.MaxValue)]
        public long StubGlobalMaxFileSize { get; set; } = long.MaxValue;

        public bool StubGlobalPreserveChunkIndex { get; set; }

        [DefaultValue(4)]
        public int StubGlobalMaximumConcurrency { get; set; } = 4;

        [DefaultValue(3)]
        public int StubGlobalMaximumRetries { get; set; } = 3;

        [DefaultValue(4)]
        public int StubGlobalInitialTransferSizeMB { get; set; } = 4;

        [DefaultValue(4194304)]
        public int StubMaximumTransferSize { get; set; } = 4194304;

        public DateTime StubGlobalLastTouched { get; set; }

        #endregion

        #region Malware scan

        public string IxvitraFeatureExtractionUrl { get; set; }

        public string IxvitraMalwarePredictBinaryUrl { get; set; }

        public bool ScanCloudAccountsForMalware { get; set; }

        public bool QueueMalwareTask { get; set; }

        #endregion
    }
}
