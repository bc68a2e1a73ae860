using System;
using System.Linq;
using System.Reflection;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The backup type that a backup layout's features name (<see cref="BackupTypeFeature"/>).
    /// </summary>
    public static class BackupLayoutDetailExtensions
    {
        /// <summary>
        /// The type of the first feature whose client code is a <see cref="BackupTypeFeature"/>;
        /// null where the layout names none.
        /// </summary>
        public static BackupType? GetBackupType(this BackupLayoutDetail detail)
        {
            if (detail == null)
            {
                return null;
            }

            foreach (BackupLayoutDetail.Feature feature in detail.GetFeatures())
            {
                if (feature.ClientCode == null || feature.ClientCode.Length != 1)
                {
                    continue;
                }

                var code = (BackupTypeFeature)feature.ClientCode[0];
                if (!Enum.IsDefined(typeof(BackupTypeFeature), code))
                {
                    continue;
                }

                var attribute = typeof(BackupTypeFeature).GetField(code.ToString()).GetCustomAttribute<BackupTypeAttribute>();
                if (attribute != null)
                {
                    return attribute.BackupType;
                }
            }

            return null;
        }

        /// <summary>True for a staged backup; a backup whose type is not known counts as staged.</summary>
        public static bool IsStagedBackup(this BackupType? backupType)
        {
            return (backupType ?? BackupType.StagedBackup) == BackupType.StagedBackup;
        }
    }
}
