namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// The methods of a request as <see cref="SPHttpRequest.HttpMethod"/> holds them (upper case).
    /// </summary>
    public static class HttpRequestTypes
    {
        public const string PUT = "PUT";
        public const string POST = "POST";
        public const string DELETE = "DELETE";
    }
}
