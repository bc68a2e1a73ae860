/*
 * Contract for one data-erasure file record. It holds ids for the account, mount point and
 * erasure, the backup date, an optional nullable FileId, a file count and an int option.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IDataErasureFile
  {
    int Id { get; set; }
    string AccountGuid { get; set; }
    Guid MountPointGuid { get; set; }
    Guid ErasureGuid { get; set; }
    DateTime BackupDate { get; set; }
    int? FileId { get; set; }
    int FileCount { get; set; }
    int EraseOption { get; set; }
  }
}
