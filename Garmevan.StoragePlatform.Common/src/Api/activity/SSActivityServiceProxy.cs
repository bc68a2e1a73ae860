/*
 * Calls the remote activity API through BaseProxy, which is given the path "/api/activity/" and
 * the connection details. Each method starts a GET with InitiateRequest, reads the response and
 * deserializes it into the shape it returns. The using blocks dispose each pending request once
 * its result has been read. The methods differ only in the query string or Accept header they pass
 * and in the type they read back.
 */
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.Common.api.activity
{
    public class SSActivityServiceProxy : BaseProxy, IActivityApiService
    {

        /// <summary>
        /// useSsl defaults to true, so a plain connection must be asked for by passing false.
        /// </summary>
        public SSActivityServiceProxy(string hostName, int port, string userName, string password, bool useSsl = true) : 
            base("/api/activity/", hostName, port, userName, password, useSsl)
        {
        }

        public bool CommsTestFlag { get; set; }

 
        public IEnumerable<AccountActivitySummary> GetTaskActivity()
        {
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("GET", ""))
            {
                SPHttpResult response = pendingRequest.GetResponse();
                return response.Deserialize<List<AccountActivitySummary>>();
            }
        }

        /// <summary>The activity as text, one line each.</summary>
        public string GetTaskActivityBare()
        {
            // No query string is passed, only an extra Accept: text/plain header. The body is then
            // deserialized as one string rather than a list.
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("GET", "", null, new[] { new KeyValuePair<string, string>("Accept", "text/plain") }))
            {
                return pendingRequest.GetResponse().Deserialize<string>();
            }
        }

        /// <summary>The activity with the details of each task (format=detailed).</summary>
        public IEnumerable<dtoActivityItem> GetTaskActivityDetail(CallContext callContext)
        {
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("GET", "", "?format=detailed"))
            {
                return pendingRequest.GetResponse().Deserialize<List<dtoActivityItem>>();
            }
        }

        /// <summary>The activity in its older form (format=legacy).</summary>
        public IEnumerable<Activity> GetLegacyTaskActivityDetail(CallContext callContext)
        {
            using (SPHttpPendingRequest pendingRequest = InitiateRequest("GET", "", "?format=legacy"))
            {
                return pendingRequest.GetResponse().Deserialize<List<Activity>>();
            }
        }
    }
}
