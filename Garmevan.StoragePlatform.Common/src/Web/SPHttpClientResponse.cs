using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// The error body that the servers send to a client: the list of errors, each with its code and
    /// message.
    /// </summary>
    [DataContract]
    public class SPHttpClientResponse
    {
        public SPHttpClientResponse()
        {
        }

        public SPHttpClientResponse(HttpStatusCode statusCode, string message) : this((int)statusCode, message)
        {
        }

        public SPHttpClientResponse(int code, string message)
        {
            Errors = new List<Error> { new Error { code = code, message = message } };
        }

        [DataMember(Name = "errors")]
        [JsonProperty("errors")]
        public List<Error> Errors { get; set; }

        [DataContract]
        public class Error
        {
            [DataMember]
            public int code;

            [DataMember]
            public string message;
        }
    }

    /// <summary>Error codes (HRESULT) of the exceptions that HTTP failures become.</summary>
    public static class HttpExceptions
    {
        /// <summary>An HTTP request failed (E_FAIL).</summary>
        public const int HttpError = unchecked((int)0x80004005);
    }
}
