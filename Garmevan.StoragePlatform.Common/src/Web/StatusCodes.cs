namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>HTTP status codes that handlers set on a response.</summary>
    public enum StatusCodes
    {
        Forbidden = 403,
        NotFound = 404
    }
}
