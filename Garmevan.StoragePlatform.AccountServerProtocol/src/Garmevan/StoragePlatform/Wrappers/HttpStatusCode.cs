namespace Garmevan.StoragePlatform.Wrappers
{
    /// <summary>
    /// HTTP status codes as numbers, for the calls that take a status as an int (HttpException,
    /// SPHttpResponse.StatusCode, RemoteServerException.StatusCode).
    /// </summary>
    public static class HttpStatusCode
    {
        public const int OK = 200;
        public const int NoContent = 204;
        public const int Found = 302;
        public const int BadRequest = 400;
        public const int Forbidden = 403;
        public const int NotFound = 404;
        public const int Locked = 423;
    }
}
