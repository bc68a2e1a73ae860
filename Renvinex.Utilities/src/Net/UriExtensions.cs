using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renvinex.Utilities.Strings
{
    /// <summary>HTTP requests to an address.</summary>
    public static class UriExtensions
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>Sends a GET request to the address; the response is returned whatever its status.</summary>
        public static Task<HttpResponseMessage> GetAsync(this Uri uri)
        {
            return Client.GetAsync(uri);
        }
    }
}
