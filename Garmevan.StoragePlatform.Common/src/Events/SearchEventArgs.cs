using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{
    /// <summary>
    /// Event queued by a server job and sent to the account server (members as its senders fill them).
    /// </summary>
    [Serializable]
    [DataContract]
    public class SearchEventArgs : AccountBaseEventArgs
    {
    }
}
