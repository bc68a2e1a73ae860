namespace Garmevan.StoragePlatform.AccountServer.Enums
{
    /// <summary>Whether requests may be passed on to backup clients (the Host-Client header).</summary>
    public enum RemoteManagementMode
    {
        /// <summary>Remote management is off.</summary>
        None = 0,

        /// <summary>Remote management needs the account's password.</summary>
        RequirePassword = 1
    }
}
