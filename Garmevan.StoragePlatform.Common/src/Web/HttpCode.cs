namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// HTTP status codes as numbers, for <see cref="Renvinex.Utilities.Exceptions.HttpException"/>.
    /// </summary>
    public static class HttpCode
    {
        public const int BadRequest = 400;
        public const int ClientError_PreconditionFailed = 412;
    }
}
