/*
 * Housekeeping hooks for short, minute and hour timers. The minute and hour hooks receive the time
 * of day.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPHouseKeeper
  {
    void OnShortTimer();

    void OnMinuteTimer(TimeSpan timeOfDay);

    void OnHourTimer(TimeSpan timeOfDay);

    void DoHousekeeping();
  }
}
