/*
 * Wraps an inner HTTP handler so that each outgoing request yields an Application Insights
 * dependency record with its method, path, target, URL, status and duration. SendAsync times the
 * inner call and marks success from the status code, or marks failure on an exception. It decides
 * in finally whether to send the record, so returned and thrown requests both pass the same check.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Records each request of an HttpClient as dependency telemetry. With verbose dependencies
    /// filtered, only failed requests are sent.
    /// </summary>
    public class HttpMessageHandlerTelemetryAdapter : DelegatingHandler
    {
        private readonly TelemetryClient telemetryClient;
        /// <summary>
        /// When true, successful calls are not tracked.
        /// </summary>
        private readonly bool filterVerboseDependencies;

        public HttpMessageHandlerTelemetryAdapter(HttpMessageHandler innerHandler, TelemetryClient telemetryClient, bool filterVerboseDependencies)
            : base(innerHandler)
        {
            this.telemetryClient = telemetryClient;
            this.filterVerboseDependencies = filterVerboseDependencies;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Name groups calls by method and path without the query, while Data keeps the full
            // URL. A null RequestUri leaves these parts empty instead of throwing.
            var dependency = new DependencyTelemetry
            {
                Type = "Http",
                Name = request.Method + " " + request.RequestUri?.AbsolutePath,
                Target = request.RequestUri?.Scheme + "://" + request.RequestUri?.Authority,
                Data = request.RequestUri?.ToString(),
                Timestamp = DateTimeOffset.UtcNow
            };
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                dependency.ResultCode = ((int)response.StatusCode).ToString();
                // A non-2xx answer such as 404 ends here with Success false; it does not reach the
                // catch.
                dependency.Success = response.IsSuccessStatusCode;
                return response;
            }
            catch (Exception)
            {
                // No ResultCode is set on this path, and the exception is rethrown unchanged to
                // the caller.
                dependency.Success = false;
                throw;
            }
            finally
            {
                dependency.Duration = watch.Elapsed;
                // Success is nullable and is true only after a 2xx answer, so filtering still
                // sends failures and exceptions. For example, with the filter on, a 200 is not
                // sent and a 500 is sent.
                if (!filterVerboseDependencies || dependency.Success != true)
                {
                    telemetryClient.TrackDependency(dependency);
                }
            }
        }
    }
}
