using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// View of a storage server with its pool
    /// </summary>
    public class StorageServerView
    {
        /// <summary>Gets/sets Primary key of the server</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Name of the server</summary>
        public string ServerName { get; set; }

        /// <summary>Gets/sets Key of the server type</summary>
        public int ServerTypeId { get; set; }

        /// <summary>Gets/sets GUID of the server</summary>
        public string ServerGuid { get; set; }

        /// <summary>Gets/sets Address of the server</summary>
        public string IP { get; set; }

        /// <summary>Gets/sets Port of the server</summary>
        public int Port { get; set; }

        /// <summary>Gets/sets Server is online</summary>
        public Nullable<bool> OnLine { get; set; }

        /// <summary>Gets/sets Total disk size in MB</summary>
        public Nullable<long> DiskSize { get; set; }

        /// <summary>Gets/sets Free disk space in MB</summary>
        public Nullable<long> FreeSpace { get; set; }

        /// <summary>Gets/sets Key of the pool</summary>
        public Nullable<int> StoragePoolId { get; set; }

        /// <summary>Gets/sets Name of the pool</summary>
        public string StoragePool { get; set; }

        /// <summary>Gets/sets Key of the region</summary>
        public Nullable<int> RegionId { get; set; }

        /// <summary>Gets/sets Number of accounts on the server</summary>
        public int AccountCount { get; set; }

        /// <summary>Gets/sets Server is deleted</summary>
        public bool Deleted { get; set; }
    }
}
