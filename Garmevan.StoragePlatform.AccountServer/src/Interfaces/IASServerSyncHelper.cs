namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Brings the storage servers in line with what the account server's database holds for them.</summary>
    public interface IASServerSyncHelper
    {
        /// <summary>
        /// Sets the admin password of each storage server whose password changed (BackupServer.OldPassword set) to the
        /// password of its storage pool, or the account server's admin password when the pool has none.
        /// </summary>
        void SyncAdminPasswords();

        /// <summary>
        /// Sends each stored server setting (BackupServerSetting) to the servers it applies to: the one server it
        /// names, else every server of its type in its region and storage pool (where it names them).
        /// </summary>
        void SyncSettingsToServers();

        /// <summary>
        /// Backs up the server's files (settings, and the installation folder when asked) and its database, and sends
        /// them to the live storage servers (not deleted, not seen offline). Errors are logged,
        /// or thrown when throwErrors.
        /// </summary>
        void BackupServerFiles(bool includeInstallationFolder, bool throwErrors);
    }
}
