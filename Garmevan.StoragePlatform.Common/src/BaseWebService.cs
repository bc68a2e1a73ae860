/*
 * Sends HTTP requests to one remote host, whose address is built from a host name, an optional
 * port and a secure flag. The constructor builds one message handler, with a custom certificate
 * validation callback and a telemetry wrapper, and every request method shares it. Each call
 * creates a short-lived HttpClient over that handler, sets the base address and adds Basic
 * credentials when secure. Every request throws on a non-success status. The generic variants read
 * the body as a string and deserialize it as JSON, and the download variant returns the body
 * stream after size checks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Common.Cloud.Storage;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using Renvinex.Utilities.Strings;
using Formatting = Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.Common
{
    public class BaseWebService
    {
        public BaseWebService(string hostName, int? port, string username, string password, bool secure)
        {
            HostName = hostName;
            Port = port;
            Username = username;
            Password = password;
            Secure = secure;
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.ServerCertificateCustomValidationCallback = ServerCertificateHelper.OnServerCertificateValidation;

            // The telemetry adapter wraps the handler with the certificate callback, so every
            // request made through this instance is both validated and recorded by the same
            // pipeline.
            _messageHandler = new HttpMessageHandlerTelemetryAdapter(httpClientHandler, new TelemetryClient(SPService.TelemetryConfiguration), Globals.BaseSettings.FilterVerboseDependencies);
        }

        readonly HttpMessageHandlerTelemetryAdapter _messageHandler;

        protected string HostName { get; private set; }
        protected int? Port { get; private set; }
        protected string Username { get; private set; }
        protected string Password { get; private set; }
        protected bool Secure { get; private set; }

        protected string HostAddress
        {
            get
            {
                var protocol = Secure ? "https" : "http";
                var hostname = HostName;
                if (Port.HasValue)
                {
                    hostname += $":{Port}";
                }
                return protocol + "://" + hostname + "/";
            }
        }

        public void AddAuthenticationHeader(HttpClient client)
        {
            // Credentials are only attached when Secure is set, so plain http requests carry no
            // Authorization header at all.
            if (Secure)
            {
                // The value is "username:password" encoded as ASCII bytes and then Base64, as
                // Basic authentication expects.
                var authValue = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(Username + ":" + Password));
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authValue);
            }
        }

        protected async Task<HttpResponseMessage> HttpDeleteRequest(string api)
        {
            // Passing false keeps the shared handler alive when this client is disposed; disposing
            // it here would break every later request on this instance.
            using (HttpClient client = new HttpClient(_messageHandler, false))
            {
                client.BaseAddress = new Uri(HostAddress);

                AddAuthenticationHeader(client);

                HttpResponseMessage result = await client.DeleteAsync(api);

                // Throws HttpRequestException for any non-2xx status, so callers only ever receive
                // successful responses.
                result.EnsureSuccessStatusCode();

                return result;
            }
        }

        protected async Task<HttpResponseMessage> HttpGetRequest(string api, IDictionary<string, string> queryParameters = null)
        {
            using (HttpClient client = new HttpClient(_messageHandler, false))
            {
                client.BaseAddress = new Uri(HostAddress);

                AddAuthenticationHeader(client);

                HttpResponseMessage result;

                // A null or empty dictionary sends the api path unchanged, including any query
                // string it already has.
                if (queryParameters == null || queryParameters.Count == 0)
                {
                    result = await client.GetAsync(api);
                }
                else
                {
                    // Keys and values are escaped and joined with '&', and a null value becomes
                    // empty. For example, {"q":"a b"} gives "?q=a%20b". Setting Query replaces any
                    // query already present in api.
                    var builder = new UriBuilder(new Uri(client.BaseAddress, api))
                    {
                        Query = string.Join("&", queryParameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)))
                    };
                    var uri = new Uri(builder.ToString());
                    result = await client.GetAsync(uri);
                }

                result.EnsureSuccessStatusCode();

                return result;
            }
        }

        public async Task<Stream> HttpGetRequestDownload(string api, IDictionary<string, string> queryParameters = null)
        {
            HttpResponseMessage result = await HttpGetRequest(api, queryParameters);
            // A missing body, a zero-length stream or a size above Globals.MaxUpdateFileSize all
            // throw ApplicationException. The size message shows the limit formatted with no
            // decimals.
            if (result.Content == null)
                throw new ApplicationException("The response has no content");

            Stream stream = await result.Content.ReadAsStreamAsync();
            if (stream.Length == 0)
                throw new ApplicationException("The response has no content");

            if (stream.Length > Globals.MaxUpdateFileSize)
                throw new ApplicationException("The file is bigger than MaxUpdateFileSize (" + Formatting.ToSizeStringTrimmed(Globals.MaxUpdateFileSize,decimals:0) + ")");

            return stream;
        }

        protected async Task<T> HttpGetRequest<T>(string api, IDictionary<string, string> queryParameters = null)
        {
            // The body is read fully into a string before JSON deserialization, so large responses
            // are held in memory.
            HttpResponseMessage response = await HttpGetRequest(api, queryParameters);
            string content = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<T>(content);
        }

        protected async Task<HttpResponseMessage> HttpPutRequest(string api, HttpContent content)
        {
            using (HttpClient client = new HttpClient(_messageHandler, false))
            {
                client.BaseAddress = new Uri(HostAddress);

                AddAuthenticationHeader(client);

                HttpResponseMessage result = await client.PutAsync(api, content);

                result.EnsureSuccessStatusCode();

                return result;
            }
        }

        protected async Task<HttpResponseMessage> HttpPutRequest(string api, FileStream fileStream)
        {
            using (HttpClient client = new HttpClient(_messageHandler, false))
            {
                client.BaseAddress = new Uri(HostAddress);

                AddAuthenticationHeader(client);

                // Disposing the StreamContent also disposes the passed FileStream, so the caller
                // cannot reuse it after this call.
                using (var content = new StreamContent(fileStream))
                {
                    HttpResponseMessage result = await client.PutAsync(api, content);

                    result.EnsureSuccessStatusCode();

                    return result;
                }
            }
        }

        protected async Task<HttpResponseMessage> HttpPostRequest(string api, Stream contentStream, string contentType = null, string accept = null)
        {
            using (HttpClient client = new HttpClient(_messageHandler, false))
            {
                client.BaseAddress = new Uri(HostAddress);

                AddAuthenticationHeader(client);

                // The Accept header is replaced only when a value is given; otherwise the client
                // default is kept.
                if (accept != null)
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(accept));
                }

                using (var content = new StreamContent(contentStream))
                {
                    // The Content-Type header is set only for a non-empty value, so null and ""
                    // both leave the stream content untyped.
                    if (!string.IsNullOrEmpty(contentType))
                    {
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                    }

                    HttpResponseMessage result = await client.PostAsync(api, content);
                    result.EnsureSuccessStatusCode();
                    return result;
                }
            }
        }

        protected async Task<T> HttpPostRequest<T>(string api, Stream contentStream, string contentType = null)
        {
            // Asks the server for JSON through the Accept header before deserializing the reply
            // into T.
            HttpResponseMessage response = await HttpPostRequest(api, contentStream, contentType, "application/json");
            string content = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<T>(content);
        }
    }
}
