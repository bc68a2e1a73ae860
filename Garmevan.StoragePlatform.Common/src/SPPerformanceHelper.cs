/*
 * Builds a performance event from current memory metrics and a free-disk byte count supplied by
 * the caller.
 */
using Garmevan.StoragePlatform.Common.Events;
using Renvinex.Utilities.Platform;

namespace Garmevan.StoragePlatform.Common
{
  public abstract class SPPerformanceHelper
  {
    public PerformanceEventArgs GetPerfEvent(long freeDiskSpace)
    {
      var memory = ComputerInfo.GetMemoryMetrics();
      // Each value is divided by the matching Globals unit and cast to int, which drops any
      // fraction.
      return new PerformanceEventArgs
      {
        MemCommittedSystemMB = (int) (memory.Used/Globals.OneMibibyte),
        MemoryFreeMb = (int) (memory.Free / Globals.OneMibibyte),
        DiskFreeSpaceGb = (int) (freeDiskSpace/Globals.OneGibibyte)
      };
    }
  }
}
