/*
 * Timer contract with a stop call and two WaitOne timeout overloads.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IExitSignalTimer
  {
    void StopTimer();
    bool WaitOne(int millisecondsTimeout);
    bool WaitOne(TimeSpan timeout);
  }
}
