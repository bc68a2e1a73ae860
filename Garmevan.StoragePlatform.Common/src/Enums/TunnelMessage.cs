namespace Garmevan.StoragePlatform.Common.Enums
{
    /// <summary>
    /// One-byte messages a storage server sends to a client over its tunnel.
    /// </summary>
    public enum TunnelMessage : byte
    {
        REFRESH_SETTING = 1
    }
}
