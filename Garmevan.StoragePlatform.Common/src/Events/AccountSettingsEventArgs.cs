/*
 * Account settings event that derives from BaseEventArgs directly and carries its own AccountGuid.
 * It holds the Attach flag and two settings strings, and it always requests immediate processing.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class AccountSettingsEventArgs : BaseEventArgs
    {
        [DataMember]
        public string AccountGuid { get; set; }
        [DataMember]
        public bool Attach { get; set; }
        [DataMember]
        public string Settings { get; set; }
        [DataMember]
        public string LocalSettings { get; set; }
        public override bool ProcessImmediately
        {
            get { return true; }
        }
    }
}
