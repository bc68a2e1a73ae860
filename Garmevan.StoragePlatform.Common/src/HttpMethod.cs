namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The HTTP methods that the servers' own proxies send (<see cref="BaseProxy"/>); the name is sent
    /// as the request's method.
    /// </summary>
    public enum HttpMethod
    {
        GET,
        PUT,
        POST,
        DELETE
    }
}
