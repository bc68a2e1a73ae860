namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    /// <summary>
    /// Windows metadata passed into a DirectorySelection. Either array may be null.
    /// </summary>
    public class DirectoryMetaData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="securityDescriptorData">Windows security descriptor data</param>
        /// <param name="reparsePointData">Windows reparse point data</param>
        public DirectoryMetaData(byte[] securityDescriptorData, byte[] reparsePointData)
        {
            SecurityDescriptorData = securityDescriptorData;
            ReparsePointData = reparsePointData;
        }

        /// <summary>
        /// Windows security descriptor data
        /// </summary>
        public byte[] SecurityDescriptorData { get; }

        /// <summary>
        /// Windows reparse point data
        /// </summary>
        public byte[] ReparsePointData { get; }  //reparse point data stored in database
    }
}
