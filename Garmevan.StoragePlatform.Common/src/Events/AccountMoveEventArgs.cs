/*
 * Describes moving an account to another storage server and storage GUID. It records where the
 * move came from and how many bytes and files were involved, and always requests immediate
 * processing.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class AccountMoveEventArgs : AccountBaseEventArgs
    {
        [DataMember]
        public string NewStorageServer { get; set; }
        [DataMember]
        public string NewStorageGuid { get; set; }
        [DataMember]
        public string MoveSource { get; set; }
        /// <summary>
        /// Size and Files are plain longs, so they default to 0 when not set.
        /// </summary>
        [DataMember]
        public long Size { get; set; }
        [DataMember]
        public long Files { get; set; }

        public override bool ProcessImmediately
        {
            get { return true; }
        }
    }
}
