namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Constant values shared by both servers.
    /// </summary>
    public static class Constants
    {
        /// <summary>The account id that the servers' self tests send and expect back.</summary>
        public const string TestGuid = "00000000-0000-0000-0000-000000000001";
    }
}
