using System;

namespace Garmevan.StoragePlatform.StorageServer.DataTransferObjects
{
    /// <summary>
    /// Data Transfer Object for deserialising RemoteFileGet response from SP Server.
    /// </summary>
    public class dtoRemoteFilesGet
    {
        public String Type { get; set; }
        public String Name { get; set; }
        public Int64? Size { get; set; }
    }
}
