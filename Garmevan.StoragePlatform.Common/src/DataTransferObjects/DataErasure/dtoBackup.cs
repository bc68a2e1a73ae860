using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common.Interface;
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure
{
    /// <summary>
    /// The files of one backup that a data erasure removes, grouped by mount point.
    /// </summary>
    public class dtoBackup {
        public dtoBackup() { }

        public dtoBackup(DateTime backupDate, IEnumerable<IDataErasureFile> files) {
            this.BackupDate = backupDate;
            this.Mounts = files.GroupBy(f => f.MountPointGuid).Select(g => new dtoMount(g.Key, g));
        }

        [JsonProperty("backupDate")]          public DateTime BackupDate { get; set; }
        [JsonProperty("mounts")]              public IEnumerable<dtoMount> Mounts { get; set; }
    }
}
