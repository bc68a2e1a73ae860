namespace Garmevan.StoragePlatform.Common.Enums
{
    /// <summary>
    /// The one-byte answers of the legacy binary client protocol (written by the storage server's comms manager).
    /// No file of the repository gives their numbers: the server and the clients in this repository use these.
    /// </summary>
    public enum InfoCode : byte
    {
        AllOk = 0,
        NothingToReturn = 1,
        AccountLocked = 2,
        BlockSEVersion5BackupError = 3
    }
}
