namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Switches shared by the servers' components (imported with <c>using static</c>).
    /// </summary>
    public static class StoragePlatformFlags
    {
    }
}
