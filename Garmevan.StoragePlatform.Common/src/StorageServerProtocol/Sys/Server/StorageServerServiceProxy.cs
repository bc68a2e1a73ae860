using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.StorageServerProtocol.Sys.Server
{
    public class StorageServerServiceProxy : CommonServerServiceProxy, IStorageServerService
    {
        /// <summary>
        /// Shared across calls on the same instance and never cleared as a whole. NoBackupReason is
        /// the only entry that is ever removed.
        /// </summary>
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public StorageServerServiceProxy(string hostName, int port, string userName, string password, bool secure)
            : base(hostName, port, userName, password, secure)
        {
        }
        public string GetSupportedVersions()
        {
            headers["Accept"] = "text/xml";
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("GET", "supportedversions", null, headers, null, false))
            {
                return pendingRequest.GetResponse().Deserialize<string>();
            }
        }

        public string ClearKeys()
        {
            byte[] namedata = Conversion.ToUtf8(GetServerGuid());
            string token;
            using (RSA key = Globals.ServerCertificate.GetRSAPrivateKey())
            {
                // Token is base64(UTF-8 bytes of the GetServerGuid value) + ":" + base64(RSA
                // signature over those same bytes, using SHA-256 and PKCS#1 v1.5 padding). The
                // receiver gets both the signed text and its signature. The RSA object is disposed
                // as soon as the signature is made.
                token = Conversion.ToBase64(namedata) + ":" + Conversion.ToBase64(key.SignData(namedata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("DELETE", "keys", null, new[] { new KeyValuePair<string, string>("Pragma", token) }, null, false))
            {
                return pendingRequest.GetResponse().Deserialize<string>();
            }
        }

        public string ClearKey(string accountGuid)
        {
            byte[] namedata = Conversion.ToUtf8(GetServerGuid());
            string token;
            using (RSA key = Globals.ServerCertificate.GetRSAPrivateKey())
            {
                token = Conversion.ToBase64(namedata) + ":" + Conversion.ToBase64(key.SignData(namedata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            // Same token as ClearKeys. Only the path differs, with the account GUID appended after
            // the keys segment.
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("DELETE", "keys\\" + accountGuid, null, new[] { new KeyValuePair<string, string>("Pragma", token) }, null, false))
            {
                return pendingRequest.GetResponse().Deserialize<string>();
            }
        }

        public void SetKeys(Dictionary<string, byte[]> keys)
        {
            byte[] namedata = Conversion.ToUtf8(GetServerGuid());
            string token;
            using (RSA key = Globals.ServerCertificate.GetRSAPrivateKey())
            {
                token = Conversion.ToBase64(namedata) + ":" + Conversion.ToBase64(key.SignData(namedata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            // Serialize(keys) runs before the PUT request is initiated. The response is fetched,
            // but nothing from it is returned.
            Serialize(keys);

            using (SPHttpPendingRequest pendingRequest = InitiateRequest("PUT", "keys", null, new[] { new KeyValuePair<string, string>("Pragma", token) }, null, false))
            {
                pendingRequest.GetResponse();
            }
        }

        public MirrorCredentials GetMirrorCredentials()
        {
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("GET", "mirrorcredentials", null, null, null, false))
            {
                return pendingRequest.GetResponse().Deserialize<MirrorCredentials>();
            }
        }

        public BaseEventArgs GetEvent(string lastEvent)
        {
            // bool.ToString gives "True" or "False", so the header carries one of those two words.
            headers["AllowBackups"] = Globals.AllowBackups.ToString();
            headers["Accept"] = "text/xml";
            string noBackupReason = Globals.NoBackupReason;
            // A null or empty reason removes the header, so a reason set by an earlier GetEvent
            // call is not sent again through the shared dictionary.
            if (!Formatting.IsNullOrEmpty(noBackupReason))
            {
                headers["NoBackupReason"] = noBackupReason;
            }
            else
            {
                headers.Remove("NoBackupReason");
            }

            // A null, empty or whitespace lastEvent requests plain "event". Otherwise the value is
            // URL-encoded into the query, e.g. "a b" becomes "event?lastevent=a+b".
            string requestStr = string.IsNullOrWhiteSpace(lastEvent) ? "event" : "event?lastevent=" + WebUtility.UrlEncode(lastEvent);
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("GET", requestStr, null, headers, null, true))
            {
                return pendingRequest.GetResponse().Deserialize<BaseEventArgs>();
            }
        }

        public SPHttpSnapshotSession CreateSnapshotSession(string accountGuid, long totalSize, string snapshotDate)
        {
            // fileSize uses invariant formatting, so 1048576 is sent as "1048576" whatever the
            // culture. snapshotDate is URL-encoded, so spaces or colons in it are escaped.
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("POST", "session", "?type=uploadsnapshot&account=" + accountGuid + "&fileSize=" + Conversion.ToInvariantString(totalSize) + "&snapshotDate=" + WebUtility.UrlEncode(snapshotDate), null, null, false))
            {
                SPHttpResult result = pendingRequest.GetResponse();
                // Any status other than 200 OK becomes an HttpException carrying the remote code
                // and description, and no session is returned.
                if (result.StatusCode != HttpStatusCode.OK)
                {
                    throw new HttpException((int)result.StatusCode, result.StatusDescription);
                }
                // On success the remote status is copied to the response of the current call
                // context.
                Globals.CallContext.Response.StatusCode = (int)result.StatusCode;
                Globals.CallContext.Response.StatusDescription = result.StatusDescription;
                // Guid.Parse below throws FormatException if Session is not a GUID.
                HttpSession httpSesssion = result.Deserialize<HttpSession>();
                return new SPHttpSnapshotSession
                {
                    Id = Guid.Parse(httpSesssion.Session),
                    Location = httpSesssion.Location,
                    SessionType = httpSesssion.SessionType
                };
            } 
        }

        public void DeleteSnapshotSession(CallContext callContext, string account, string sessionId)
        {
            // Only the request is issued and disposed. No response is read and nothing is
            // returned.
            using (InitiateRequest("DELETE", "session", "?session=" + sessionId + "&account=" + account, null, null, false))
            {
            }
        }
    }
}
