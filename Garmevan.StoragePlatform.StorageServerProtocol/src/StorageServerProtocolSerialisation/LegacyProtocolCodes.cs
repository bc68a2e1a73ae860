namespace Garmevan.StoragePlatform.StorageServerProtocol.StorageServerProtocolSerialisation
{
    // Byte codes of the legacy binary backup stream, as the benchmark client writes them
    // (each is sent as one byte, StreamState also as a 4-byte integer).

    /// <summary>Option byte that opens a request or a transaction on the stream.</summary>
    public enum StorageServerOptions : byte
    {
        Backup = 1,
        NewTransaction = 2,
        FDConnectQuery = 3
    }

    /// <summary>Leading byte of a framed message: the byte, a 4-byte length, then the body.</summary>
    public enum StorageServerResponse : byte
    {
        Message = 1
    }

    /// <summary>Type byte at the start of a message body.</summary>
    public enum MessageType : byte
    {
        Data = 1,
        FileInfo = 2,
        FileStream = 3
    }

    /// <summary>State of a file stream message.</summary>
    public enum StreamState : byte
    {
        Begin = 1,
        End = 2,
        Abort = 3
    }

    /// <summary>Outcome carried by an aborted file stream.</summary>
    public enum TransactionOutcome : byte
    {
        NotRequired = 0
    }
}
