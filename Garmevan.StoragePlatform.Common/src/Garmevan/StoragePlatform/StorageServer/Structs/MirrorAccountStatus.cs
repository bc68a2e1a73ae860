using System;

namespace Garmevan.StoragePlatform.StorageServer.Structs
{
    public struct MirrorAccountStatus
    {
        public int AccountVer;
        /// <summary>
        /// An array is a reference type, so copying this struct shares the key bytes instead of
        /// duplicating them.
        /// </summary>
        public byte[] DataKey;
        public bool ErrorDuringMonthArc;
        public DateTime? LastBackupDate;
        /// <summary>
        /// Null means no date has been recorded; the same holds for the last backup date.
        /// </summary>
        public DateTime? LastBriefDate;

        /// <summary>
        /// Flag that indicates the last backup from the server is a rollup.
        /// </summary>
        public bool IsLastBackupRollup;
    }
}
