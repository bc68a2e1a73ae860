namespace Garmevan.StoragePlatform.Common
{
    /// <summary>Errors that a refused request carries as its code (HttpException's hr).</summary>
    public enum GWErrorCode
    {
        /// <summary>A parameter of the operation is missing or wrong.</summary>
        BadOperationParam
    }
}
