using CookComputing.XmlRpc;
using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
  [XmlRpcMissingMapping(MappingAction.Ignore)]
  [Serializable]
  public struct Resources
  {
    public int Accounts; // Account count on server
    public int CPUUsedProcess;
    public int CPUUsedSystem; // Total availble CPU.

    /// <summary>
    /// Sizes are whole GB or MB in an int, so DiskSizeGB tops out at 2147483647 GB.
    /// </summary>
    public int DiskSizeGB; // Total available disk size
    public int DiskUsedGB; // Total disk used for storage.
    public int Groups; // Group count on ASesr
    public int MemoryMB; // Total available memory
    public int MemUsedProcessMB;
    public int MemUsedSystemMB;
    public int MemCommitLimitMB;
    public int MemCommittedSystemMB;

    /// <summary>
    /// Process counts sit beside system-wide and thread pool counts, all as ints.
    /// </summary>
    public int ThreadsProcess;
    public int ThreadsSystem;

    public int ThreadsThreadPoolMax;
    public int ThreadsThreadPoolIOMax;
    public int ThreadsThreadPoolMin;
    public int ThreadsThreadPoolIOMin;
    public int ThreadsThreadPool;
    public int ThreadsThreadPoolIO;

    /// <summary>
    /// MirrorServer is the only string here, and a null value is omitted under the Ignore mapping.
    /// </summary>
    public string MirrorServer;
  }

}
