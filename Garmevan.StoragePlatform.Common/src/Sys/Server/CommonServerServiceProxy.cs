using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common.Sys.Server
{
    public class CommonServerServiceProxy : BaseProxy, ICommonServerService
    {
        public CommonServerServiceProxy(string hostName, int port, string userName, string password, bool useSsl = true) 
            : base("/sys/server/", hostName, port, userName, password, useSsl)
        {
        }

        public bool CommsTestFlag { get; set; }

        public void SetInstrumentationConfig(Dictionary<string, string> config)
        {
            // The pairs are joined with "&" and appended to the URI as the query; an empty
            // dictionary leaves just "instrumentation?".
            string configString = string.Join("&", config.ToNameValueLines());

            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "instrumentation?" + configString))
            {
                req.GetResponse();
            }
        }

        public bool ChangeAdminPassword(string newPassword)
        {
            // The password is URL-encoded so characters such as & or + stay inside the value; the
            // result is true only for 200 OK, so any other status returns false.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "adminpassword?password=" + WebUtility.UrlEncode(newPassword)))
            {
                SPHttpResult resp = req.GetResponse();

                return resp.StatusCode == HttpStatusCode.OK;
            }
        }

        public List<BaseServerProperties> ChildServers()
        {
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "servers", headers: xmlAcceptHeader, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                return req.GetResponse().Deserialize<List<BaseServerProperties>>();
            }
        }

        public void GetDiskSpace(out long total, out long free)
        {
            // Both out values come from a single DataStorageStatus reply, so they describe the
            // same moment.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "diskspace", headers: xmlAcceptHeader, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                SPHttpResult resp = req.GetResponse();
                DataStorageStatus status = resp.Deserialize<DataStorageStatus>();

                total = status.TotalSpace;
                free = status.FreeSpace;
            }
        }

        public Telemetry GetTelemetry(bool allowStats)
        {
            // The bool is written with its default formatting, giving "allowstats=True" or
            // "allowstats=False".
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "telemetry?allowstats=" + allowStats, headers: jsonAcceptHeader, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                return req.GetResponse().Deserialize<Telemetry>();
            }
        }

        public ITransaction StoreFilesFromSegments(ref Stream segments)
        {
            // The ref argument is replaced by a stream writing into this still-open request; the
            // caller writes the segments and then disposes the returned transaction to complete
            // it.
            SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "files", processing: SPHttpRequestMode.Unbounded);
            segments = new SPHttpResultStream(req);
            return req;
        }

        public Stream RetrieveServerBackup(CallContext callContext, string fileName)
        {
            // No using block here: the returned stream wraps req.NetworkStream with the response's
            // ContentLength, so the request must outlive this method.
            SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "serverbackups/" + WebUtility.UrlEncode(fileName), processing: SPHttpRequestMode.Unbounded);

            try
            {
                SPHttpResult resp = req.GetResponse();

                return new SegmentStream(req.NetworkStream, resp.ContentLength, true);
            }
            catch
            {
                // On any failure before the stream is handed over, the request is disposed here,
                // since no caller will own it, and the exception is rethrown unchanged.
                req.Dispose();
                throw;
            }
        }

        public bool SaveCertificate(string filename, byte[] p12File)
        {
            // The certificate bytes go as the request body in a MemoryStream; the filename is
            // URL-encoded into the query and only 200 OK returns true.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "certificate?filename=" + WebUtility.UrlEncode(filename), data: new MemoryStream(p12File)))
            {
                SPHttpResult resp = req.GetResponse();

                return resp.StatusCode == HttpStatusCode.OK;
            }
        }

        public string CreateSession(string type = null, TimeSpan timeSpan = default(TimeSpan))
        {
            string uri = "session";

            // Without a type the plain "session" URI is sent with no query.
            if (!type.IsNullOrEmpty())
            {
                uri += string.Concat("?type=", type);
            }

            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, uri, headers: xmlAcceptHeader, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                return req.GetResponse().Deserialize<string>();
            }
        }

        public virtual SPHttpSession CreateSPSession(HttpSessionType type = HttpSessionType.OnceOff, TimeSpan timeSpan = default(TimeSpan), string extraParams = null)
        {
            // Example: type OnceOff with a 90-minute TTL and extraParams "x=1" gives
            // "session?type=OnceOff&ttl=90&x=1"; the enum is written by name.
            StringBuilder uri = new StringBuilder("session?type=");
            uri.Append(type);

            // A zero timeSpan omits ttl; otherwise minutes are truncated, so 90 seconds sends
            // ttl=1 and 30 seconds sends ttl=0.
            if (timeSpan != default(TimeSpan))
            {
                uri.Append("&ttl=").Append(((Int32)timeSpan.TotalMinutes).ToInvariantString());
            }

            // extraParams is appended raw after "&", with no encoding.
            if (extraParams != null)
            {
                uri.Append("&").Append(extraParams);
            }

            byte[] bData = GetServerGuid().ToUtf8();

            string pragma;
            // The RSA object from the certificate's private key is disposed as soon as the
            // signature is made.
            using (RSA rsa = Globals.ServerCertificate.GetRSAPrivateKey())
            {
                // first note the caller can verify us that we declare ourself to be, 
                // but we can also verify the caller is the server they say they are
                pragma = bData.ToBase64(Base64FormattingOptions.None) + ":" + rsa.SignData(bData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).ToBase64(Base64FormattingOptions.None);
            }

            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.POST, uri.ToString(),
                headers: new[] { new KeyValuePair<string, string>("Pragma", pragma), new KeyValuePair<string, string>("Accept", "text/xml") }))
            {
                SPHttpResult resp = req.GetResponse(false);

                // Only 201 Created counts as success here; any other status is turned into an
                // HttpException carrying the code and description.
                if (resp.StatusCode != HttpStatusCode.Created)
                {
                    throw new HttpException((int)resp.StatusCode, resp.StatusDescription);
                }
                
                HttpSession session = resp.Deserialize<HttpSession>(false);

               
                // The deserialized session may be the tunnel subtype; if so, the returned object
                // also carries the client version, brand and download URIs.
                HttpTunnelSession sp = session as HttpTunnelSession;

                if (sp != null)
                {
                    // SessionKey arrives as hex and is decoded to bytes, Session must parse as a
                    // GUID, and Expire is reckoned from this machine's clock plus the TTL.
                    return new SPHttpTunnelSession
                    {
                        QueryString = session.QueryString,
                        SessionKey = session.SessionKey.HexToBytes(),
                        SessionType = session.SessionType,
                        UserName = session.UserId,
                        Id = new Guid(session.Session),
                        ClientVersion = sp.ClientVersion,
                        Brand = sp.Brand,
                        ClientUri = sp.ClientUri,
                        BrandUri = sp.BrandUri,
                        JreUri = sp.JreUri,
                        SessionTtl = session.TTL,
                        Location = session.Location,
                        Expire = DateTime.UtcNow + session.TTL
                    };
                }
                else
                {

                    // The plain form carries SpeedLimit instead of the tunnel's client fields;
                    // key, id and expiry are built the same way.
                    return new SPHttpSession
                    {
                        QueryString = session.QueryString,
                        SessionKey = session.SessionKey.HexToBytes(),
                        SessionType = session.SessionType,
                        UserName = session.UserId,
                        Id = new Guid(session.Session),
                        SessionTtl = session.TTL,
                        SpeedLimit = session.SpeedLimit,
                        Location = session.Location,
                        Expire = DateTime.UtcNow + session.TTL
                    };
                }
            }
        }

        public DateTime TouchSession(string sessionId)
        {
            string uri = "touchsession";

            // An empty sessionId sends plain "touchsession" without a query.
            if (!sessionId.IsNullOrEmpty())
            {
                uri += "?sessionId=" + sessionId;
            }

            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, uri, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                string timestamp = req.GetResponse().Deserialize<string>();

                // The reply must be a round-trip ("o") timestamp, parsed with the invariant
                // culture; any other text makes ParseExact throw a FormatException.
                return DateTime.ParseExact(timestamp, "o", CultureInfo.InvariantCulture);
            }
        }

        public bool DeleteSession(string sessionId)
        {
            
            // A null or empty id returns false without contacting the server.
            if (sessionId.IsNullOrEmpty())
            {
                return false;
            }

            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.DELETE, "session?sessionId=" + sessionId, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                return req.GetResponse().Deserialize<bool>();
            }
        }

        public List<string> GetUpdateFileList(SyncType syncType)
        {
            // SyncType.Client selects "updatefiles"; every other value selects "agentfiles".
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, syncType == SyncType.Client ? "updatefiles" : "agentfiles", headers: xmlAcceptHeader, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                return req.GetResponse().Deserialize<List<string>>();
            }
        }

        public void DeleteUpdateFileList(SyncType syncType, List<string> list)
        {
            Serialize(list);

            // Uses the same endpoint choice as GetUpdateFileList, so both calls address one list
            // per SyncType.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.DELETE, syncType == SyncType.Client ? "updatefiles" : "agentfiles", processing: SPHttpRequestMode.Unbounded))
            {
                req.GetResponse();
            }
        }

        /// <summary>
        /// Sessions are saved by the server that holds them; no request saves one remotely.
        /// </summary>
        public void SaveSession(SPHttpSession session)
        {
            throw new NotSupportedException("A session is saved by the server that holds it");
        }

        //
        // This method is used to the provision a new server with keys/encryption seeds
        //
        public Dictionary<string,byte[]> GetKeys(CallContext callContext)
        {
            //
            // pragma header containing the server guid and signed server guid
            //
            byte[] bData = GetServerGuid().ToUtf8();
            string pragma;
            using (RSA rsa = Globals.ServerCertificate.GetRSAPrivateKey())
            {
                // first not the caller can verify us that we declare ourself to be, 
                // but we can also verify the caller is the server they say they are
                pragma = bData.ToBase64(Base64FormattingOptions.None) + ":" + rsa.SignData(bData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).ToBase64(Base64FormattingOptions.None);
            }

            // Unlike CreateSPSession, this request sends no Accept header of its own; the reply is
            // deserialized to a map of names to byte arrays.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "keys", headers: new[] { new KeyValuePair<string, string>("Pragma", pragma) }))
            {
                SPHttpResult resp = req.GetResponse();
                return resp.Deserialize<Dictionary<string, byte[]>>(true);
            }
        }
    }
}
