/*
 * Archive analysis result with the archive date, archive type and stub totals; the base
 * constructor leaves ProcessImmediately false.
 */
using System;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class ArchiveAnalysisEventArgs : AnalysisBaseEventArgs
    {
        public ArchiveAnalysisEventArgs()
            : base()
        {
            // StreamingArchive is only the starting value; callers can assign a different
            // ArchiveType after construction.
            ArchiveType = ArchiveType.StreamingArchive;
        }

        [DataMember]
        public DateTime ArchiveDate { get; set; }
        [DataMember]
        public ArchiveType ArchiveType { get; set; }
        [DataMember]
        public long StubSize { get; set; }
        [DataMember]
        public long StubCount { get; set; }
    }
}
