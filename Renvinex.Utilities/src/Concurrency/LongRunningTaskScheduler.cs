using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvinex.Utilities.Concurrency
{
    /// <summary>
    /// Provides a task scheduler for tasks that will run for a long time.
    /// </summary>
    public class LongRunningTaskScheduler : TaskScheduler, IDisposable
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The thread timeout.
        /// </summary>
        private static readonly int threadTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

        /// <summary>
        /// The cancellation token source.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// The threads that are waiting for tasks to be queued.
        /// </summary>
        private readonly List<Context> idleThreads = new List<Context>();

        /// <summary>
        /// The task scheduler instance.
        /// </summary>
        private static TaskScheduler instance;

        /// <summary>
        /// The task factory.
        /// </summary>
        private static TaskFactory factory;

        /// <summary>
        /// Gets a long-running task scheduler instance.
        /// </summary>
        public static TaskScheduler Instance => LazyInitializer.EnsureInitialized(ref instance, () => new LongRunningTaskScheduler());

        /// <summary>
        /// Gets the task factory of the long running task scheduler.
        /// </summary>
        public static TaskFactory Factory => LazyInitializer.EnsureInitialized(ref factory, () => new TaskFactory(CancellationToken.None, TaskCreationOptions.LongRunning, TaskContinuationOptions.None, Instance));

        /// <summary>
        /// Shuts down all running instances of the long running task scheduler.
        /// </summary>
        public static void ShutDown()
        {
            (instance as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Shuts down the task scheduler without running the remaining tasks.
        /// </summary>
        public void Dispose()
        {
            // Disposal is one-way: waiting threads get OperationCanceledException, and tasks not
            // yet started are not run.
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Gets the tasks that are currently scheduled.
        /// </summary>
        /// 
        /// <returns>
        /// An empty set of tasks.
        /// </returns>
        protected override IEnumerable<Task> GetScheduledTasks() => new Task[0];

        /// <summary>
        /// Executes the task on the calling thread.
        /// </summary>
        /// 
        /// <param name="task">
        /// The task to execute.
        /// </param>
        /// 
        /// <param name="taskWasPreviouslyQueued">
        /// The task was queued flag.
        /// </param>
        /// 
        /// <returns>
        /// Always returns false.
        /// </returns>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

        /// <summary>
        /// Queues a long-running task to be executed on a new or idle thread.
        /// </summary>
        /// 
        /// <param name="task">
        /// The task to execute.
        /// </param>
        protected override void QueueTask(Task task)
        {
            Context context = null;
            // The most recently idled thread is reused, so surplus threads stay idle until the
            // one-minute timeout lets them exit.
            lock (idleThreads)
            {
                var index = idleThreads.Count - 1;
                if (index >= 0)
                {
                    context = idleThreads[index];
                    idleThreads.RemoveAt(index);
                    context.Task = task;
                    context.TaskAvailable.Set();
                }
            }
            var threadMissing = context == null;
            if (threadMissing)
            {
                // A new context starts signalled, so the new thread runs its first task without
                // waiting.
                context = new Context { Task = task, TaskAvailable = new ManualResetEventSlim(true) };
                // Background threads do not keep the process alive; their tasks are abandoned at
                // exit.
                new Thread(DispatchLoop) { IsBackground = true, Name = "Long-running Task Handler" }.Start(context);
            }
        }

        /// <summary>
        /// Runs long-running queued tasks continuously on the current thread.
        /// </summary>
        /// 
        /// <param name="parameter">
        /// The context.
        /// </param>
        private void DispatchLoop(object parameter)
        {
            var context = (Context)parameter;
            do
            {
                try
                {
                    var token = cancellationTokenSource.Token;
                    // Returns false after one minute without work, normally ending the thread;
                    // throws OperationCanceledException once disposed.
                    while (context.TaskAvailable.Wait(threadTimeout, token))
                    {
                        if (context.Task == null)
                        {
                            break;
                        }
                        // Exceptions from the task are stored in the task, not thrown here.
                        TryExecuteTask(context.Task);
                        // After disposal the thread is not offered for reuse.
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        // Task and signal must be cleared before the context is published as idle;
                        // in the other order, a task handed over by QueueTask could be wiped and
                        // never run.
                        context.Task = null;
                        context.TaskAvailable.Reset();
                        lock (idleThreads)
                        {
                            idleThreads.Add(context);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    // Other failures are logged, and the thread goes through the same removal
                    // below.
                    var message = $"Unhandled exception in long-running task scheduler: {e.Message}";
                    logger.Warn(e, message);
                }
                finally
                {
                    // If QueueTask took this context just as the wait timed out, this removal does
                    // nothing and the still-set signal sends the outer loop back to run that task.
                    lock (idleThreads)
                    {
                        idleThreads.Remove(context);
                    }
                }
            }
            while (context.TaskAvailable.IsSet && !cancellationTokenSource.IsCancellationRequested);
        }

        /// <summary>
        /// Provides the context for the thread.
        /// </summary>
        private class Context
        {
            /// <summary>
            /// The task.
            /// </summary>
            internal Task Task;

            /// <summary>
            /// The event that signals that a task is available.
            /// </summary>
            internal ManualResetEventSlim TaskAvailable;
        }
    }
}
