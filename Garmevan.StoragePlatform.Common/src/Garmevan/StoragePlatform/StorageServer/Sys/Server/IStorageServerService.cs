using Garmevan.StoragePlatform.Common;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Interface.Attributes;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;


namespace Garmevan.StoragePlatform.StorageServer.Sys.Server
{
    /// <summary>
    /// Adds key-cache, mirror and snapshot operations on top of the common server contract.
    /// </summary>
    public interface IStorageServerService : ICommonServerService
    {

        /// <summary>
        /// This will return the supported versions.
        /// </summary>
        string GetSupportedVersions();

        /// <summary>
        /// Clear cached user and encryption keys from memory cache.
        /// </summary>
        [WebHelp(Comment = "Clear cached user and encryption keys from memory cache.")]
        string ClearKeys();

        /// <summary>
        /// Clear cached user and encryption keys for single account from memory cache.
        /// </summary>
        [WebHelp(Comment = "Clear cached user and encryption keys for single account from memory cache.")]
        string ClearKey(string accountGuid);

        /// <summary>
        /// Used for data-sync to insert server keys onto this server from another server.
        /// </summary>
        void SetKeys(Dictionary<string, byte[]> keys);

        /// <summary>
        /// Captures the credentials required for the mirror server so we can upload our backups to it.
        /// </summary>
        MirrorCredentials GetMirrorCredentials();

        /// <summary>
        /// returns an Event record
        /// </summary>
        BaseEventArgs GetEvent(string lastEvent);

        /// <summary>
        /// Total size is a byte count stored as a long, and the snapshot date is passed as a
        /// string, so both sides must agree on its format.
        /// </summary>
        SPHttpSnapshotSession CreateSnapshotSession(string accountGuid, long totalSize, string snapshotDate);

    }
}
