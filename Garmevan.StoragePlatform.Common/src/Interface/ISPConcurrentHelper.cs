/*
 * Work-queue contract in which every action receives an IServiceProvider, optionally with a typed
 * or object context. Only StartNew returns a Task that can be awaited.
 */
using System;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPConcurrentHelper
  {
    void Queue(Action<IServiceProvider> action);

    void Queue<T>(Action<IServiceProvider, T> action, T context);

    void ForEachConcurrently<T>(System.Collections.Generic.IEnumerable<T> source, Action<IServiceProvider, T> body);

    Task StartNew(Action<IServiceProvider, object> action, object context);
  }
}
