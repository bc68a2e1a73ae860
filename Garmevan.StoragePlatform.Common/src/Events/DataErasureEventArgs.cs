/*
 * Reports a finished data erasure task with optional result bytes. No parameterless constructor
 * exists, so it must be built with an erasure GUID and task ID.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{

    [Serializable]
    [DataContract]
    public class DataErasureEventArgs : BaseEventArgs
    {
        [DataMember]
        public string ErasureGuid;
        [DataMember]
        public string TaskId;
        [DataMember]
        public bool IsComplete;
        [DataMember]
        public byte[] Result;

        public DataErasureEventArgs(string erasureGuid, string taskId, byte[] result = null)
        {
            ErasureGuid = erasureGuid;
            TaskId = taskId;
            // The constructor always marks the task complete; only direct field assignment can
            // clear the flag.
            IsComplete = true;
            Result = result;
        }

    }
}
