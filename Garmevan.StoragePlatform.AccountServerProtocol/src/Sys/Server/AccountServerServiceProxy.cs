/*
 * Client-side IAccountServerService that turns calls into HTTP requests through the common server
 * proxy: key clearing becomes DELETE on 'key/{guid}' or 'keys' with a string result read from the
 * response, and database restore streams the zip by PUT to 'database'. Check-in queuing and the
 * access check are not supported through the proxy.
 */
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using System;
using System.IO;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Sys.Server
{
    public class AccountServerServiceProxy : CommonServerServiceProxy, IAccountServerService
    {
        public AccountServerServiceProxy(string hostName, int port, string userName, string password, bool secure) 
            : base(hostName, port, userName, password, secure)
        {
        }

        public string ClearKey(string accountGuid)
        {
            using (var httpPendingRequest =
                InitiateRequest(httpMethod: "DELETE", $"key/{accountGuid}"))
            {
                // Redirects are followed, and the response body is deserialized as the result
                // string.
                var responseData = httpPendingRequest.GetResponse(allowRedirects: true);
                return responseData.Deserialize<string>();
            }
        }

        public string ClearKeys()
        {
            using (var httpPendingRequest =
                InitiateRequest(httpMethod: "DELETE", "keys"))
            {
                var responseData = httpPendingRequest.GetResponse(allowRedirects: true);
                return responseData.Deserialize<string>();
            }
        }

        public void RestoreDatabase(Stream zipStreamWithDb)
        {
            using (var httpPendingRequest = InitiateRequest("PUT", "database", outStream: zipStreamWithDb, mode: SPHttpRequestMode.Write))
            {
                GetResponseIfNotCancelled(zipStreamWithDb, httpPendingRequest);
            }
        }

        public void QueueCheckIn()
        {
            // These members throw NotSupportedException, so callers must use the server-side
            // instance for them.
            throw new NotSupportedException();
        }

        public bool DoesUserHaveAccessToAccount(string accountGuid)
        {
            throw new NotSupportedException();
        }
    }
}
