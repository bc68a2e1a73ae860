namespace Garmevan.StoragePlatform.Common.Enums
{
    /// <summary>
    /// Error codes that a storage server's REST answers carry beside the HTTP status.
    /// </summary>
    public enum ErrorCode
    {
        RequestedFileNotPresent = 1
    }
}
