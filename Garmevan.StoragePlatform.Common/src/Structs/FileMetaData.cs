/*
 * Last-write time in UTC and a size held as a long.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
  public struct FileMetaData
  {
    public DateTime LastWriteTimeUtc;
    public long Size;
  }
}
