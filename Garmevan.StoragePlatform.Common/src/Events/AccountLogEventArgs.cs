/*
 * Account log event holding a message and the resource arguments that go with it. It derives from
 * BaseEventArgs directly, carries its own AccountGuid and always returns true for
 * ProcessImmediately.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class AccountLogEventArgs : BaseEventArgs
    {
        [DataMember]
        public string AccountGuid { get; set; }
        [DataMember]
        public string ResourceMessage { get; set; }
        [DataMember]
        public object[] Resources { get; set; }
        public override bool ProcessImmediately
        {
            get { return true; }
        }
    }

}
