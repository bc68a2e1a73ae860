namespace Garmevan.StoragePlatform.Common.Web
{
    //Bounded or unbounded
    public enum SPHttpRequestMode
    {
        /// <summary>
        /// Callers must check the mode before reading a request, because the two values call for
        /// different handling.
        /// </summary>
        Bounded,
        Unbounded,
        // Members used by the servers' code.
        Streaming,
        Synchronous,
        Write
    }
}
