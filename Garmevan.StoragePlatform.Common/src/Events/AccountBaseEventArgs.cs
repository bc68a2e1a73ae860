/*
 * Shared account identity for account-scoped events: a string GUID plus numeric account and group
 * IDs, either of which may be null.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class AccountBaseEventArgs : BaseEventArgs
    {
        [DataMember]
        public string AccountGuid { get; set; }
        [DataMember]
        public int? AccountId { get; set; }
        [DataMember]
        public int? GroupId { get; set; }
    }
}
