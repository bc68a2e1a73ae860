/*
 * Disposable transaction that exposes a settable Completed flag.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ITransaction : IDisposable
  {
    bool Completed
    {
      get; set;
    }
  }
}
