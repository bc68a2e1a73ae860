/*
 * Analytics event carrying a free-form type name, JSON payload and string key-value extras.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{

    [Serializable]
    [DataContract]
    public class DataAnalyticsEventArgs : BaseEventArgs
    {

        public DataAnalyticsEventArgs()
        {
            // Created here so callers can add entries without a null check; deserialization
            // replaces it with the serialized value.
            AdditionalData = new Dictionary<string, string>();
        }

        [DataMember]
        public string EventType { get; set; }
        [DataMember]
        public string JsonData { get; set; }
        [DataMember]
        public Dictionary<string,string> AdditionalData { get; set; }
    }
}
