namespace Garmevan.StoragePlatform.AccountServer.Enums
{
    /// <summary>How the space of a storage pool is managed (StoragePools.SpaceManagementType).</summary>
    public enum SpaceManagementType
    {
        /// <summary>No space management.</summary>
        None = 0
    }
}
