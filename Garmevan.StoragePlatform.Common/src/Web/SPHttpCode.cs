namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// HTTP status codes that <see cref="SPHttpResponse.StatusCode"/> is set to.
    /// </summary>
    public static class SPHttpCode
    {
        public const int SwitchingProtocols = 101;
    }
}
