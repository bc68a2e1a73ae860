namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>What the account server does with a platform update it finds (ASSettings.PlatformUpdateAction).</summary>
    public enum UpdateAction
    {
        /// <summary>Nothing.</summary>
        None = 0,

        /// <summary>Downloads the update.</summary>
        Download = 1,

        /// <summary>Downloads and installs the update.</summary>
        Install = 2
    }
}
