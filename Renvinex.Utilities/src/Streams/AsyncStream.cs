using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Renvinex.Utilities.Exceptions;

namespace Renvinex.Utilities.Streams
{
	/// <summary>
	/// Base functionality used by the async read and write streams.
	/// </summary>
	public abstract class AsyncStream : WrapperStream
	{
		protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly int bufferSize;
		private readonly List<DataBuffer> buffers = new List<DataBuffer>();
		protected readonly CancellationToken cancellationToken;
		protected Exception ambientException;
		protected Task asyncTask;
		protected BlockingCollection<DataBuffer> dataQueue;
		protected long position;
		private int timeout = -1; // Block indefinitely by default

		protected AsyncStream(Stream innerStream, bool leaveInnerStreamOpen,
			int bufferSize, int maxBufferCount, CancellationToken cancellationToken)
			: base(innerStream, leaveInnerStreamOpen)
		{
			HasOwnBuffer = true;
			this.bufferSize = bufferSize;
			this.cancellationToken = cancellationToken;
			dataQueue = new BlockingCollection<DataBuffer>(maxBufferCount);
		}

		public override long Position
		{
			get => position;
			set
			{
				if (value != position)
					throw new NotSupportedException("Async streams cannot be Seeked");
			}
		}

		public override bool CanSeek => false;

		/// <summary>
		/// Gets/sets the time in milliseconds to block on IO (including Dispose). -1 = wait forever.
		/// </summary>
		protected int Timeout
		{
			get => timeout;
			set
			{
				timeout = value;
				logger.Trace("Setting time-out to {0} ms", value);
			}
		}

		/// <summary>
		/// The pump is stopped before the inner stream is closed. A pump failure is rethrown after
		/// the inner stream is closed, and close errors are only logged.
		/// </summary>
		public override void Close()
		{
			try
			{
				StopAsyncTask();
				ThrowAmbientException();
			}
			finally
			{
				try
				{
					base.Close();
				}
				catch (Exception e)
				{
					logger.Debug(e, e.Message);
				}
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (asyncTask == null)
				position = InnerStream.Seek(offset, origin);
			return Position;
		}

		/// <summary>
		/// Completes the data queue and waits for the pump task to finish if it's still running.
		/// </summary>
		protected void StopAsyncTask()
		{
			dataQueue?.CompleteAdding();

			if (asyncTask == null)
				return;

			// With the default timeout of -1, this waits until the pump ends. Cancelling the token
			// throws OperationCanceledException instead.
			if (!asyncTask.Wait(timeout, cancellationToken))
			{
				// Waiting timed out
				throw new TimeoutException("Timed out waiting for the async pump to complete", ambientException.PreserveStackTrace());
			}

			asyncTask = null;
		}

		protected DataBuffer GetDataBuffer()
		{
			DataBuffer slab = null;
			lock (buffers)
			{
				// Faster to remove from end of list
				var bufferCount = buffers.Count;

				if (bufferCount > 0)
				{
					slab = buffers[bufferCount - 1];
					buffers.RemoveAt(bufferCount - 1);
				}
			}

			return slab ?? new DataBuffer(bufferSize);
		}

		/// <summary>
		/// The pool is capped at the queue capacity. Extra buffers are left to the garbage
		/// collector.
		/// </summary>
		protected void ReleaseBuffer(DataBuffer dataBuffer)
		{
			lock (buffers)
			{
				// Don't cache more slab buffers than the max # in the queue
				if (buffers.Count < dataQueue.BoundedCapacity)
					buffers.Add(dataBuffer);
			}
		}

		/// <summary>
		/// Throws any ambient exception to signal to the main thread that
		/// we have failed in the async background task.
		/// </summary>
		protected void ThrowAmbientException()
		{
			// Clearing both fields means each failure is thrown once. Later calls behave as if no
			// pump is running.
			var exception = ambientException;
			if (exception != null)
			{
				asyncTask = null;
				ambientException = null;
				throw exception.PreserveStackTrace();
			}
		}

		protected class DataBuffer
		{
			internal readonly byte[] Data;
			internal int Length;

			public DataBuffer(int capacity)
			{
				Data = new byte[capacity];
			}

			public int Capacity => Data.Length;
		}
	}
}
