using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  /// <summary>
  /// SP HTTP session type, determines session properties such as TTL.
  /// </summary>
  public enum HttpSessionType
  {
    /// <summary>
    /// Values run 0 to 15 without gaps, and OnceOff is what an unset field holds.
    /// </summary>
    OnceOff = 0,
    Fixed = 1,
    Rolling = 2,
    KeepAlive = 3,
    Archive = 4,
    Backup = 5,
    Restore = 6,
    Search = 7,
    InstantData = 8,
    Report = 9,
    WebLaunch = 10,
    RemoteClient = 11,
    UploadSnapshot = 12,
    RemoteTunnel = 13,
    Logs = 14,
    MetaData = 15,
    // Members used by the servers' code; those given a value stand for the types above.
    AccountPortal,
    AccountServerPrimary,
    AdminPortal,
    AgentServiceSession,
    AgentServiceSessionNoTimeout,
    AssumedUser,
    BKSearch,
    BackupClient,
    BackupServerWebPortal,
    BackupV1,
    BackupV2,
    Console,
    Http,
    SPSession,
    Session,
    Write,
    Tunnel,
    DeleteOnFirstUse = OnceOff,
    PutSnapshotSession = UploadSnapshot,
    SnapshotSession = UploadSnapshot,
    StorageServerHttpTunnel = RemoteTunnel,
    TunnelSession = RemoteTunnel,
    Type1 = Fixed,
    Type12 = UploadSnapshot,
    Type13 = RemoteTunnel,
    Type14 = Logs,
    Type9 = Report
  }
}
