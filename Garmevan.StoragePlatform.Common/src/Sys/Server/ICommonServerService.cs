using System;
using System.IO;
using CookComputing.XmlRpc;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Common.Interface.Attributes;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Common.Sys.Server
{
    /// <summary>
    /// Implementations are disposable, so callers should dispose them when finished.
    /// </summary>
    public interface ICommonServerService : IDisposable
    {
        /// <summary>
        /// The property has both a getter and a setter, so callers can change the flag at runtime.
        /// </summary>
        bool CommsTestFlag { get; set; }

        string GetServerGuid();

        void SetInstrumentationConfig(Dictionary<string, string> config);

        Version GetServerVersion();

        bool ChangeAdminPassword(string newPassword);

        List<BaseServerProperties> ChildServers();

        /// <summary>
        /// Implemented on the server with CrossPlatform.CSharp.Mono.Utility.sys.Disk.GetDeviceSpaceMono as it needs the internals
        /// </summary>
        void GetDiskSpace(out long total, out long free);

        /// <summary>
        /// Takes a flag saying whether statistics may be collected.
        /// </summary>
        Structs.Telemetry GetTelemetry(bool allowStats);

        /// <summary>
        /// stores files in the data store. Stream data is expected to be a concatenation of:
        /// - the number of filenames, parts and the filename/part with prefex length.
        /// - raw data for file
        /// this function returns once the backup has been completely consumed (!! and not committed to disk !!)
        /// for HTTP2 implementations that makes a difference.
        /// </summary>
        ITransaction StoreFilesFromSegments(ref Stream segments);

        /// <summary>
        /// Retrieve a mirror server backup.
        /// </summary>
        Stream RetrieveServerBackup(CallContext callContext, string fileName);

        /// <summary>
        /// The certificate is passed as the raw bytes of a PKCS#12 file.
        /// </summary>
        bool SaveCertificate(string filename, byte[] p12File);

        /// <summary>
        /// A default TimeSpan is zero, so leaving out the duration passes zero to the
        /// implementation.
        /// </summary>
        string CreateSession(string type = null, TimeSpan timeSpan = default(TimeSpan));

        /// <summary>
        /// Defaults to a one-off session when no type is given.
        /// </summary>
        SPHttpSession CreateSPSession(HttpSessionType type = HttpSessionType.OnceOff, TimeSpan timeSpan = default(TimeSpan), string extraParams = null);

        /// <summary>
        /// Returns a DateTime for the session that was touched.
        /// </summary>
        DateTime TouchSession(string sessionId);

        bool DeleteSession(string sessionId);

        List<string> GetUpdateFileList(SyncType syncType);

        void DeleteUpdateFileList(SyncType syncType, List<string> list);

        /// <summary>
        /// Keys are mapped to raw byte arrays, matching the shape passed to SetKeys for data sync.
        /// </summary>
        Dictionary<string, byte[]> GetKeys(CallContext callContext);
        /// <summary>
        /// Takes a full session object, unlike the other session calls, which take only an id.
        /// </summary>
        void SaveSession(SPHttpSession session);
    }
}
