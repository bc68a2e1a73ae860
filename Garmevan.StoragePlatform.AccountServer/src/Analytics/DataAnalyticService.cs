using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.Common.Events;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Analytics
{
    /// <summary>
    /// Hands the analytics data that the agents upload (api/client/.../data/{type}) on to the analytics service of the
    /// settings (ASSettings.DataAnalyticsUrl) and answers with its status code; 503 when no service is set.
    /// </summary>
    public class DataAnalyticService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>Posts the event (its type, its JSON data and the additional values) to the analytics service.</summary>
        public async Task<int> SendDataAsync(DataAnalyticsEventArgs args)
        {
            var url = ASGlobals.Settings.DataAnalyticsUrl;
            if (string.IsNullOrEmpty(url))
            {
                logger.Debug("No analytics service is set (DataAnalyticsUrl): {0} data not sent", args.EventType);
                return (int)HttpStatusCode.ServiceUnavailable;
            }

            var body = new JObject
            {
                ["eventType"] = args.EventType,
                ["data"] = string.IsNullOrEmpty(args.JsonData) ? null : JToken.Parse(args.JsonData),
                ["additionalData"] = args.AdditionalData == null ? null : JObject.FromObject(args.AdditionalData),
            };
            using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            using (var response = await httpClient.PostAsync(url, content).ConfigureAwait(false))
            {
                return (int)response.StatusCode;
            }
        }
    }
}
