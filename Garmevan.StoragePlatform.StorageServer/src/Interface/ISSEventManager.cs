using System;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    /// <summary>The storage server's event queue, long-polled by the account server.</summary>
    public interface ISSEventManager : ISPEventManager
    {
        /// <summary>Writes an event to the event queue; returns the name of the queued event file.</summary>
        string QueueEvent(BaseEventArgs eventArgsToQueue, TimeSpan delayTime = new TimeSpan());

        /// <summary>Waits for the next event after lastEvent and returns it, or null.</summary>
        BaseEventArgs OnEventAvailable(string lastEvent);

        void SetEventCallbackInactive();
    }
}
