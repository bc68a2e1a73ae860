/*
 * Snapshot of current activity: whether mirror and rollup work is running, plus the list of
 * activity items. BaseEventArgs exposes a property of this type, so any event can carry one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.Common.Events
{

    [Serializable]
    [DataContract]
    public class ActivityEventArgs : BaseEventArgs
    {
        [DataMember]
        public bool MirrorActive { get; set; }
        [DataMember]
        public bool RollupActive { get; set; }
        [DataMember]
        public ActivityItem[] ActivityList { get; set; }

        public override bool ProcessImmediately
        {
            get { return true; }
        }
    }
}
