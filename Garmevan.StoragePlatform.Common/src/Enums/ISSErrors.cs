namespace Garmevan.StoragePlatform.Common.Enums
{
    /// <summary>
    /// Error codes of the storage server's system service (sys/server) beside the HTTP status.
    /// </summary>
    public enum ISSErrors
    {
        ISS_ERR_NOT_ACTIVE = 1,
        ISS_ERR_PATH_NOT_FOUND = 2,
        ISS_ERR_FAILED_BACKUP_DATE_SANITY = 3
    }
}
