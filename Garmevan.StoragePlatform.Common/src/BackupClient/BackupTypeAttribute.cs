using System;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// Maps a <see cref="BackupTypeFeature"/> to the backup type it stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class BackupTypeAttribute : Attribute
    {
        public BackupTypeAttribute(BackupType backupType)
        {
            BackupType = backupType;
        }

        public BackupType BackupType { get; }
    }
}
