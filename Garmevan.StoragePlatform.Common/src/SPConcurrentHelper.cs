/*
 * Runs caller-supplied work off the calling thread and gives each piece of work its own
 * dependency-injection scope, created from the root ServiceProvider and disposed as soon as the
 * work returns. Queue and ForEachConcurrently hand wrappers to the Renvinex Concurrent utility,
 * and StartNew starts a long-running task on LongRunningTaskScheduler. Every wrapper catches any
 * exception the work throws and writes it to the Logger a subclass supplies, so failures never
 * reach the caller or the returned Task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Renvinex.Utilities.Concurrency;

namespace Garmevan.StoragePlatform.Common
{
  public abstract class SPConcurrentHelper : Interface.ISPConcurrentHelper
  {
    /// <summary>
    /// Supplied by each subclass; every error from queued or concurrent work is written here.
    /// </summary>
    protected abstract Logger Logger { get; } 
    protected IServiceProvider ServiceProvider { get; } 

    /// <summary>
    /// Root provider; a new scope is created from it for each action, so scoped services are never
    /// shared between actions.
    /// </summary>
    public SPConcurrentHelper(IServiceProvider serviceProvider)
    {
      ServiceProvider = serviceProvider;
    }

    public void Queue(Action<IServiceProvider> action)
    {
      Concurrent.Queue(
          () =>
          {
            ExecuteActionInScope(action);
          }
      );
    }

    public void Queue<T>(Action<IServiceProvider, T> action, T context)
    {
      Concurrent.Queue(
          (T c) =>
          {
            ExecuteActionInScope(action, c);
          }
              , context
      );
    }

    /// <summary>
    /// The using declaration disposes the scope, and its scoped services, when the action returns
    /// or throws; the exception is then logged and not rethrown.
    /// </summary>
    private void ExecuteActionInScope(Action<IServiceProvider> action)
    {
      try
      {
        using var scope = ServiceProvider.CreateScope();
        action(scope.ServiceProvider);
      } 
      catch (Exception e)
      {
        Logger.Error(e ,"Error while executing concurrent action: " + e.Message);
      }
    }

    private void ExecuteActionInScope<T>(Action<IServiceProvider, T> action, T context)
    {
      try
      {
        using var scope = ServiceProvider.CreateScope();
        action(scope.ServiceProvider, context);
      }
      catch (Exception e)
      {
        Logger.Error(e, "Error while executing concurrent action: " + e.Message);
      }
    }

    /// <summary>
    /// Non-generic overload used by StartNew, whose state arrives as object.
    /// </summary>
    private void ExecuteActionInScope(Action<IServiceProvider, object> action, object context)
    {
      try
      {
        using var scope = ServiceProvider.CreateScope();
        action(scope.ServiceProvider, context);
      }
      catch (Exception e)
      {
        Logger.Error(e, "Error while executing concurrent action: " + e.Message);
      }
    }


    public void ForEachConcurrently<T>(IEnumerable<T> source, Action<IServiceProvider, T> body)
    {
      Concurrent.ForEachConcurrently(source, (s) =>
      {
        try
        {
          using var scope = ServiceProvider.CreateScope();
          body(scope.ServiceProvider, s);
        }
        catch (Exception e)
        {
          Logger.Error(e, "Error while executing concurrent action: " + e.Message);
        }
      });
    }

    /// <summary>
    /// The returned Task completes normally even when the action fails, because the wrapper logs
    /// the exception and does not rethrow it.
    /// </summary>
    public Task StartNew(Action<IServiceProvider, object> action, object context)
    {
      return LongRunningTaskScheduler.Factory.StartNew(
              (object c) =>
              {
                ExecuteActionInScope(action, c);
              }
              , context
              , CancellationToken.None
              , TaskCreationOptions.LongRunning
              , LongRunningTaskScheduler.Instance
          );
    }
  }
}
