namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>A storage server (or account server) of the platform as the database lists it.</summary>
    public interface IBackupServer
    {
        /// <summary>Primary key of the server.</summary>
        int Id { get; }

        /// <summary>GUID of the server.</summary>
        string ServerGuid { get; }

        /// <summary>Address of the server.</summary>
        string IP { get; }

        /// <summary>Port of the server.</summary>
        int Port { get; }

        /// <summary>Whether the server was online at its last check.</summary>
        bool? OnLine { get; }

        /// <summary>The storage pool of the server.</summary>
        int? StoragePoolId { get; }
    }
}
