using System;

namespace Garmevan.StoragePlatform.StorageServerProtocol
{
    /// <summary>
    /// A file of a backup folder as the web access XML-RPC call returns it: the size in bytes as
    /// text and the hex hash of its thumbprint.
    /// </summary>
    public struct FilePropertiesWebAccess
    {
        public DateTime date;
        public string name;
        public string size;
        public string hash;
    }
}
