/*
 * Event queue contract: check the queue given the last event, and clean it.
 */
using Garmevan.StoragePlatform.Common.Events;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPEventManager
  {
    BaseEventArgs CheckEventQueue(string lastEvent);
    void CleanEventQueue();
  }

}
