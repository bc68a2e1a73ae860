/*
 * Holds a malware flag with an InstanceEntry and optional FileMetaData; by default the flag is
 * false and both references are null.
 */
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.MalwareScan
{
    internal class ScanResultInfo
    {
        public bool ContainsMalware { get; set; } = false;
        public InstanceEntry Entry { get; set; } = null;
        public FileMetaData? Meta { get; set; } = null;

        /// <summary>
        /// One shared instance serves every negative result; its properties have setters, so
        /// changing them changes what every user of NegativeResult sees.
        /// </summary>
        public static ScanResultInfo NegativeResult { get; } = new ScanResultInfo();
    }
}
