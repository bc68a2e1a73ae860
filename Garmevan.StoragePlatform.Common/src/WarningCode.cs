namespace Garmevan.StoragePlatform.Common
{
    /// <summary>Warnings that a refused request carries as its code (HttpException's hr) for the client.</summary>
    public enum WarningCode
    {
        /// <summary>The client speaks a newer protocol than the server: the client is to be upgraded.</summary>
        UpgradeToNewerClient
    }
}
