using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer.Interface;
using NLog;
using Renvinex.Utilities.Settings;
using System;
using System.IO;
using System.Threading;

namespace Garmevan.StoragePlatform.StorageServerProtocol
{
    /// <summary>
    /// Helper class used to proxy network calls (common with all protocol stacks)
    /// </summary>
    public class ClientProxy : IDisposable, IClientProxy
    {
        /// <summary>
        /// Pause in milliseconds between busy signals, read once per process from app settings and
        /// defaulting to 2000 when the setting is absent.
        /// </summary>
        private static readonly int busyLoopInterval = AppDotConfig.GetAppSetting<int>("BusyLoopInterval", 2000);

        /// <summary>
        /// Sent to the client each interval; the client answers 0 to keep waiting, any other byte
        /// ends the busy section, and end of stream cancels the operation.
        /// </summary>
        private const byte SERVER_BUSY = 0x7F;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private AutoResetEvent commsStoppedEvent = null;
        private AutoResetEvent startThreadEvent = null;
        private AutoResetEvent stopCommsEvent = null;
        private Thread waitThread = null;
        private Thread workerThread = null;
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// ClientProxy constructor
        /// </summary>
        /// <param name="clientStream"></param>
        public ClientProxy(Stream clientStream)
        {
            IOStream = clientStream;
        }

        /// <summary>
        /// IO Stream providing access to the network stream (to the client app)
        /// </summary>
        public Stream IOStream { get; private set; }

        /// <summary>
        /// If operation might take a long time, i.e. loads of data is being transferred or 
        /// we are otherwise busy to process another transaction, then this function starts 
        /// a process to send "busy" signals back to the client until StopBusyLoop() is called.
        /// Required to prevent client from timing out.
        /// </summary>
        public void StartBusyLoop(CancellationTokenSource token)
        {
            logger.Trace("Busy section starting");
            // Kept so the worker thread can cancel the caller's operation when the client drops
            // the connection.
            cancellationTokenSource = token;

            if (startThreadEvent == null)
            {
                startThreadEvent = new AutoResetEvent(false);
            }
            else
            {
                // Events are reused across busy sections, so stale signals from the previous
                // section are cleared before the worker is started or woken.
                startThreadEvent.Reset();
            }

            if (stopCommsEvent == null)
            {
                stopCommsEvent = new AutoResetEvent(false);
            }
            else
            {
                stopCommsEvent.Reset();
            }

            if (commsStoppedEvent == null)
            {
                commsStoppedEvent = new AutoResetEvent(false);
            }
            else
            {
                commsStoppedEvent.Reset();
            }

            // One worker thread serves every busy section of this proxy; after the first start it
            // is woken through startThreadEvent instead of being recreated.
            if (waitThread == null)
            {
                waitThread = new Thread(Run)
                {
                    Name = "WaitThread",
                    Priority = ThreadPriority.AboveNormal
                };
                workerThread = waitThread;
                waitThread.Start();
            }
            else
            {
                startThreadEvent.Set();
            }
        }

        /// <summary>
        /// Opposite of the above function. Called when main TCP channel is ready for comms again.
        /// </summary>
        public void StopBusyLoop(bool notifyClient = true)
        {
            logger.Trace("Busy section ending");

            if (stopCommsEvent != null)
            {
                stopCommsEvent.Set();
                // Blocks until the worker confirms it has stopped writing, so the end-of-section
                // byte below cannot interleave with a busy byte on the stream.
                if (!commsStoppedEvent.WaitOne(Globals.BaseSettings.ReceiveTimeout))
                {
                    logger.Warn("Timed out waiting for end of busy section");
                }
            }

            if (notifyClient)
            {
                logger.Trace("Sending end-of-busy-section byte to client");
                // A zero byte tells the client the busy section is over and normal traffic
                // resumes.
                IOStream.WriteByte(0);
            }
        }

        /// <summary>
        /// Release all resources associated with an instance of this class
        /// </summary>
        public void Dispose()
        {
            Thread tmpWaitThread = waitThread;
            if (tmpWaitThread != null)
            {
                // Clearing the field first makes the worker's outer loop exit once it wakes.
                waitThread = null;
                // Interrupt breaks the worker out of a blocking wait; setting both events below
                // also releases it if it is not currently waiting.
                tmpWaitThread.Interrupt();

                if (stopCommsEvent != null)
                {
                    stopCommsEvent.Set();
                }

                if (startThreadEvent != null)
                {
                    startThreadEvent.Set();
                }
            }

            // The events are released only once the worker has finished using them.
            Thread worker = workerThread;
            if (worker == null || worker.Join(Globals.BaseSettings.ReceiveTimeout))
            {
                startThreadEvent?.Dispose();
                stopCommsEvent?.Dispose();
                commsStoppedEvent?.Dispose();
                startThreadEvent = null;
                stopCommsEvent = null;
                commsStoppedEvent = null;
            }
        }

        private void Run()
        {
            try
            {
                while (waitThread != null)
                {
                    // Loop while connection is still alive (and we know about it)
                    while (!stopCommsEvent.WaitOne(busyLoopInterval))
                    {
                        // Send SERVER_BUSY To Client
                        logger.Trace("Busy section keeping client connection alive");
                        IOStream.WriteByte(SERVER_BUSY);

                        // Blocks for the client's reply to each busy byte; a negative result means
                        // the stream reached its end.
                        int result = IOStream.ReadByte();
                        if (result < 0)
                        {
                            waitThread = null;
                            logger.Trace("Busy section ended: client closed connection");
                            if (cancellationTokenSource != null)
                            {
                                cancellationTokenSource.Cancel();
                            }

                            break;
                        }
                        else if (result != 0)
                        {
                            logger.Trace("Busy section ended: client sent response code {0}", result);
                            // Set so the inner wait loop and any later StopBusyLoop see the
                            // section as already finished.
                            stopCommsEvent.Set();
                            break;
                        }
                    }

                    if (commsStoppedEvent != null)
                    {
                        // Releases StopBusyLoop, which waits on this event before writing to the
                        // stream.
                        commsStoppedEvent.Set();
                    }

                    // Wait until needed again
                    if (waitThread != null)
                    {
                        // After the client disconnects the token is cancelled, so the thread ends
                        // instead of waiting for a new section.
                        if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        // Infinite wait; woken by StartBusyLoop for the next section or by
                        // Dispose.
                        startThreadEvent.WaitOne(-1);
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // Just means close have been called
            }
            catch (IOException)
            {
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                }
                // We can't do anything anyway, so why log it?
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Busy section ended with exception: " + ex.Message);
            }

            // Signalled again on every exit path so a StopBusyLoop caller never waits out the full
            // receive timeout.
            if (commsStoppedEvent != null)
            {
                commsStoppedEvent.Set();
            }

            waitThread = null;
        }
    }
}
