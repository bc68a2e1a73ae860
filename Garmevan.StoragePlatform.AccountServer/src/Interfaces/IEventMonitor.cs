using System;
using System.Collections.Generic;

using Garmevan.StoragePlatform.Common.Events;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Reads the event channels of the storage servers and keeps the data erasure results they send.</summary>
    public interface IEventMonitor
    {
        /// <summary>Starts reading the event channel of each registered storage server whose channel is not read yet.</summary>
        void OpenEventChannels();

        /// <summary>The data erasure results received for the request, as the storage servers sent them (encrypted).</summary>
        IEnumerable<DataErasureEventArgs> GetDataErasureEvents(Guid erasureGuid);
    }
}
