namespace Garmevan.StoragePlatform.StorageServer.Enums
{
    /// <summary>How the data of a Generation 1 data file is encrypted; stored as one byte in its header.</summary>
    public enum EncryptionAlgorithm : byte
    {
        None = 0,
        Blowfish = 1,
        Aes = 2
    }
}
