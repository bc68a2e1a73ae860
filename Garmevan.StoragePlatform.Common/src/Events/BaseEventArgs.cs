/*
 * Root of every event payload. It stamps the UTC creation time and server GUID when constructed,
 * and holds the metadata common to all events: duration, initiator, file name, operation ID and an
 * optional activity snapshot. Its KnownType list lets a data contract serializer rebuild the
 * concrete subclass from a member typed as BaseEventArgs. ProcessImmediately is a virtual flag
 * that subclasses either return as a constant or compute.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{

    // The data contract serializer only accepts derived types listed here when reading or writing
    // through a base-typed member. A new event subclass that is not added here fails serialization
    // in that case.
    [Serializable]
    [DataContract]
    [KnownType(typeof(BaseStatsEventArgs))]
    [KnownType(typeof(ArchiveEventArgs))]
    [KnownType(typeof(SearchEventArgs))]
    [KnownType(typeof(BackupEventArgs))]
    [KnownType(typeof(IntegrityEventArgs))]
    [KnownType(typeof(MirrorEventArgs))]
    [KnownType(typeof(MirrorSummaryEventArgs))]
    [KnownType(typeof(RestoreEventArgs))]
    [KnownType(typeof(AccountMoveEventArgs))]
    [KnownType(typeof(AccountEnableEventArgs))]
    [KnownType(typeof(RollUpEventArgs))]
    [KnownType(typeof(HsmEventArgs))]
    [KnownType(typeof(ServerTraceEventArgs))]
    [KnownType(typeof(PerformanceEventArgs))]
    [KnownType(typeof(ActivityEventArgs))]
    [KnownType(typeof(StartupEventArgs))]
    [KnownType(typeof(AccountSettingsEventArgs))]
    [KnownType(typeof(AccountLogEventArgs))]
    [KnownType(typeof(SendAccountGuidsArgs))]
    [KnownType(typeof(SisEventArgs))]
    [KnownType(typeof(OverlimitEventArgs))]
    [KnownType(typeof(BaseStatsEventArgs))]
    [KnownType(typeof(PartialArchiveArgs))]
    [KnownType(typeof(PartialBackupArgs))]
    [KnownType(typeof(AnalysisBaseEventArgs))]
    [KnownType(typeof(ArchiveAnalysisEventArgs))]
    [KnownType(typeof(BackupAnalysisEventArgs))]
    [KnownType(typeof(BackupClient.AnalysisInfo))]
    [KnownType(typeof(AgentNotificationEventArgs))]
    [KnownType(typeof(DataAnalyticsEventArgs))]
    [KnownType(typeof(DiskFootprintEventArgs))]
    [KnownType(typeof(ServerSettingsEventArgs))]
    [KnownType(typeof(DataErasureEventArgs))]
    [KnownType(typeof(ContentScanEventArgs))]
    [KnownType(typeof(MalwareScanDataActionEventArgs))]
    [KnownType(typeof(Indexing.BackupLayoutDetail.Feature))]
    [KnownType(typeof(ScanAnalysisEventArgs))]
    [KnownType(typeof(ScanQueryResultEventArgs))]
    [KnownType(typeof(AccountBaseEventArgs))]
    public class BaseEventArgs
    {
        private string _serverGuid;
        private bool _processImmediately;

        // CreateTime uses UTC so events from different machines compare correctly. The server GUID
        // is read from global settings at construction time.
        public BaseEventArgs()
        {
            CreateTime = DateTime.UtcNow;
            _serverGuid = Globals.BaseSettings.ServerGuid;
        }

        [DataMember]
        public string ServerGuid
        {
            // Lazy fallback: if the GUID is null, for example after deserialization sets it to
            // null or skips the constructor, the getter reloads it from global settings and caches
            // it.
            get { return _serverGuid ?? (_serverGuid = Globals.BaseSettings.ServerGuid); }
            set { _serverGuid = value; }
        }
        [DataMember]
        public DateTime CreateTime { get; set; }

        [DataMember]
        public TimeSpan? Duration { get; set; }
        [DataMember]
        public string InitiatedBy { get; set; }
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public ActivityEventArgs ActivityEvent { get; set; }
        [DataMember]
        public string OperationId { get; set; }

        // Marked DataMember so the flag travels with the event. Subclasses that override only the
        // getter still inherit this protected setter, but their getter decides the value.
        [DataMember]
        public virtual bool ProcessImmediately
        {
            get { return _processImmediately; }
            protected set { _processImmediately = value; }
        }
    }
}
