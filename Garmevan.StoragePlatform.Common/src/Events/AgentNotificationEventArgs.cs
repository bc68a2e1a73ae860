/*
 * Agent notification data for an account and agent. It does not override ProcessImmediately, so it
 * uses the base flag, which is false unless set.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class AgentNotificationEventArgs : BaseEventArgs
    {
        [DataMember]
        public string AccountGuid { get; set; }
        [DataMember]
        public string AgentGuid { get; set; }
        [DataMember]
        public string Data { get; set; }
    }
}
