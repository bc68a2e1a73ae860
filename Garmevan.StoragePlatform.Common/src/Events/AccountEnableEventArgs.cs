/*
 * Account event carrying two nullable flags, so either may be left unset, and it always requests
 * immediate processing.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{

    [Serializable]
    [DataContract]
    public class AccountEnableEventArgs : AccountBaseEventArgs
    {
        [DataMember]
        public bool? Active { get; set; }
        [DataMember]
        public bool? BackupEnabled { get; set; }

        public override bool ProcessImmediately
        {
            get { return true; }
        }
    }
}
