using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;
using NLog;
using Renvinex.Utilities.Properties;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// This stream is intended to be used as the top-level stream for asynchronous consumption. At the moment, the
    /// class will cause an exception to be thrown on subsequent read or write operations 
    /// after either Read or Write operations are not called for a duration greater than the timeout
    /// </summary>
    public class AsyncTimeoutStream : WrapperStream
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Stopwatch timeSinceLastIO = new Stopwatch();

        /// <summary>
        /// The cancellation token registered for cancellation when the timeout occurs. If null then cancellation is not performed
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        public TimeSpan Timeout { get; set; }

        private bool timedOut;

        private System.Timers.Timer timer;

        /// <summary>
        /// Constructs an asynchronously consumable Stream that throws TimeoutExceptions when Read operations exceed a certain time
        /// </summary>
        /// <param name="timeout">The time-out TimeSpan for all read and write operations</param>
        /// <param name="innerStream">The stream to be used for underlying IO</param>
        public AsyncTimeoutStream(TimeSpan timeout, Stream innerStream, bool leaveInnerStreamOpen = false)
            : base(innerStream, leaveInnerStreamOpen)
        {
            var milliseconds = timeout.TotalMilliseconds;
            // The poll interval is a tenth of the timeout, so 50 ms gives a 5 ms tick; lower
            // values are refused.
            if (milliseconds < 50)
            {
                throw new ArgumentException(Resources.Time_out_is_too_low + timeout, nameof(timeout));
            }

            Timeout = timeout;
            timer = new System.Timers.Timer(milliseconds/10);
            timer.Elapsed += OnTimerInterval;
            timer.Enabled = true;
        }

        /// <summary>
        /// Read operations will fail after the timeout has elapsed from the last IO operation
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (timedOut)
            {
                logger.Debug("Async stream was not read from for {0}", timeSinceLastIO.Elapsed);
                throw new TimeoutException(Resources.Read_operation_was_not_called_within + Timeout);
            }

            // Restarted before the inner call, so the idle time counts from when an operation
            // starts, not from when it finishes.
            timeSinceLastIO.Restart();
            return base.Read(buffer, offset, count);
        }

        /// <summary>
        /// Write operations will fail after the timeout has elapsed from the last IO operation
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (timedOut)
            {
                logger.Debug("Async stream was not written to for {0}", timeSinceLastIO.Elapsed);
                throw new TimeoutException(Resources.Write_operation_was_not_called_within + Timeout);
            }

            timeSinceLastIO.Restart();
            base.Write(buffer, offset, count);
        }

        /// <summary>
        /// Runs on a timer thread every tenth of Timeout, so a stall is noticed between Timeout and
        /// about 1.1 times Timeout after the last Read or Write; a 10 s timeout checks every 1 s.
        /// </summary>
        private void OnTimerInterval(object sender, ElapsedEventArgs e)
        {
            var timeSinceLastRead = timeSinceLastIO.Elapsed;
            if (timeSinceLastRead > Timeout)
            {
                if (timer != null)
                {
                    // Disabled before the rest runs so later ticks do not cancel or close a second
                    // time.
                    timer.Enabled = false;
                }
                // Only set here and never cleared, so once tripped every later Read and Write
                // throws.
                timedOut = true;
                logger.Debug("Async stream timed out after {0}", timeSinceLastRead);
                if (CancellationTokenSource != null)
                {
                    CancellationTokenSource.Cancel();
                }
                //  calling close here will stop accidental (but unintended) reads/writes after the close
                base.Close();
            }
        }

        public override void Close()
        {
            // The timer is stopped first so a late tick cannot close the stream again during
            // Close.
            DisposeTimer();
            base.Close();
        }

        private void DisposeTimer()
        {
            if (timer != null)
            {
                timer.Close();
                timer = null;
            }
        }
    }
}
