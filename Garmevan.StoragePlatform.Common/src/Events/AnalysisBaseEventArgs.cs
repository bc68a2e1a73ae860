/*
 * Common analysis payload for account-scoped events. It holds the analysis outcome, a message,
 * processing flags, the per-analysis info and client details. By default it is not processed
 * immediately.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class AnalysisBaseEventArgs : AccountBaseEventArgs
    {
        /// <summary>
        /// ProcessImmediately has a protected setter in BaseEventArgs, so the flag passed here is
        /// stored in the base backing field. Subclasses that override the getter ignore it.
        /// </summary>
        public AnalysisBaseEventArgs(bool processImmediately = false)
        {
            ProcessImmediately = processImmediately;
        }

        [DataMember]
        public AnalysisSuccess AnalysisType { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public bool EventProcessed { get; set; }
        [DataMember]
        public IEnumerable<BackupClient.AnalysisInfo> AnalysisInfo { get; set; }
        [DataMember]
        public bool AnalysisProcessed { get; set; }
        [DataMember]
        public string ClientAddress { get; set; }
        /// <summary>
        /// UserAgent is a public field, not a property, but DataMember still includes it in
        /// serialization.
        /// </summary>
        [DataMember]
        public string UserAgent;
    }
}
