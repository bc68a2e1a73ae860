namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>The release tier that platform updates are taken from (ASSettings.PlatformUpdateReleaseType); the
    /// values are those of BackupGroups.AutoUpdate.</summary>
    public enum UpdateReleaseType
    {
        /// <summary>Development releases.</summary>
        Dev = 1,

        /// <summary>Beta releases.</summary>
        Beta = 2,

        /// <summary>Production releases.</summary>
        Production = 3
    }
}
