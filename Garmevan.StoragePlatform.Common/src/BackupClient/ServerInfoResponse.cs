namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>A storage server that a client may use: its base address, e.g. https://host:port/.</summary>
    public class ServerInfoResponse
    {
        public string BaseUrl { get; set; }
    }
}
