/*
 * Three timer callbacks, short, minute and hour, each given the time of day.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPTimerCallbacks
  {
    void ShortTimerCallback(TimeSpan timeOfDay);

    void MinuteTimerCallback(TimeSpan timeOfDay);

    void HourTimerCallback(TimeSpan timeOfDay);
  }
}
