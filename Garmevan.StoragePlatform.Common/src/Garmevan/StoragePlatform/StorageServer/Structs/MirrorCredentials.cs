namespace Garmevan.StoragePlatform.StorageServer.Structs
{
    /// <summary>
    /// This holds the information required to connect to the mirror server.
    /// </summary>
    public struct MirrorCredentials
    {
        /// <summary>
        /// Mirroring is enabled or not
        /// </summary>
        public bool Enabled;

        /// <summary>
        /// ip address or hostname
        /// </summary>
        public string IP;

        /// <summary>
        /// port to use
        /// </summary>
        public int Port;

        /// <summary>
        /// user to supplier with the port connection
        /// </summary>
        public string User;

        /// <summary>
        /// password to supply with the connection
        /// </summary>
        public string Password;

        /// <summary>
        /// The guid of the server, filter through the mirror result to get the appropriate connection statistics.
        /// </summary>
        public string MirrorGuid;
    }
}
