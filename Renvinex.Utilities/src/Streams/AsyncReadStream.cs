using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.Streams
{
	/// <summary>
	/// Wraps a readable stream to provide asynchronous buffered read functionality.
	/// This stream can be used to read ahead while a block of data is being processed, e.g. while
	/// being escrowed to the cloud.
	/// </summary>
	public class AsyncReadStream : AsyncStream
	{
		public static long DefaultSequentialBytesToEnableAsync =
			AppDotConfig.GetAppSetting("SequentialBytesToEnableAsync", 4L * 1024L * 1024L);

		private DataBuffer currentBuffer;
		private int currentBufferOffset;
		private long sequentialBytesRead;

		public AsyncReadStream(Stream innerStream, bool leaveInnerStreamOpen = false,
			int bufferSize = 65536, int maxBufferCount = 16)
			: this(innerStream, leaveInnerStreamOpen, CancellationToken.None, bufferSize, maxBufferCount)
		{
		}

		public AsyncReadStream(Stream innerStream, bool leaveInnerStreamOpen,
			CancellationToken cancellationToken, int bufferSize = 65536, int maxBufferCount = 16)
			: base(innerStream, leaveInnerStreamOpen, bufferSize, maxBufferCount, cancellationToken)
		{
			VerifyStreamIsReadable();
			if (innerStream.CanTimeout)
				Timeout = innerStream.ReadTimeout;
			AllowSeeking = true;
		}

		/// <summary>
		/// Indicates whether the stream can be Seeked or not.
		/// </summary>
		public bool AllowSeeking { get; set; }

		/// <summary>
		/// The number of sequential bytes that need to be read before an async read task is started.
		/// </summary>
		public long SequentialBytesToEnableAsync { get; set; } = DefaultSequentialBytesToEnableAsync;

		public override bool CanRead => true;

		public override bool CanSeek => AllowSeeking && InnerStream.CanSeek;

		public override long Position
		{
			get => position;
			set
			{
				if (value != position)
					this.SeekExactly(value);
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (!CanSeek)
				throw new NotSupportedException("Async stream cannot be Seeked");

			long newPosition;
			switch (origin)
			{
				case SeekOrigin.Begin:
					newPosition = offset;
					break;
				case SeekOrigin.Current:
					newPosition = position + offset;
					break;
				case SeekOrigin.End:
					newPosition = Length + offset;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(origin));
			}

			if (newPosition == position)
				return position;

			// A seek that lands inside the current buffer, including exactly at its end, only
			// moves the offset. It does not reset the sequential count.
			if (currentBuffer != null)
			{
				var positionOffset = newPosition - position;
				var newBufferPosition = currentBufferOffset + positionOffset;
				var validOffset = newBufferPosition >= 0 && newBufferPosition <= currentBuffer.Length;
				if (validOffset)
				{
					logger.Trace("Seeked {0} bytes within current async buffer", positionOffset);
					currentBufferOffset = (int)newBufferPosition;
					position = newPosition;
					return position;
				}
			}

			if (asyncTask == null)
			{
				SeekInnerStream(newPosition);
				return position;
			}

			// A forward seek covered by queued data is done by reading and discarding it, which
			// keeps the pump running.
			if (position < newPosition)
			{
				var bufferedBytes = dataQueue.ToArray().Sum(buffer => buffer.Length);
				if (currentBuffer != null)
					bufferedBytes += currentBuffer.Length - currentBufferOffset;
				if (newPosition <= position + bufferedBytes)
				{
					// We can Skip to the new position
					var skipBytes = newPosition - position;
					if (logger.IsTraceEnabled)
					{
						logger.Trace("Skipping {0} bytes to seek from position {1} to {2} ({3})",
							skipBytes, position, newPosition, Formatting.ToSizeStringTrimmed(newPosition - position, true));
					}
					this.Skip(skipBytes);
					return position;
				}
			}

			if (logger.IsTraceEnabled)
			{
				logger.Trace("Stopping async task to seek from position {0} to {1} ({2})",
					position, newPosition, Formatting.ToSizeStringTrimmed(newPosition - position, true));
			}

			// The pump must stop before the inner stream is moved. Otherwise it would keep reading
			// from the old position into the queue.
			StopAsyncTask();

			// Release the current buffer after stopping any pending async read pump task
			if (currentBuffer != null)
			{
				ReleaseBuffer(currentBuffer);
				currentBuffer = null;
			}

			SeekInnerStream(newPosition);
			return position;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			VerifyBufferParameters(buffer, offset, count);

			// Pull data from the buffered data queue and/or pump from the inner stream
			var bytesRead = 0;
			while (count > 0)
			{
				if (currentBuffer == null)
				{
					// Throw any ambient exception to signal to the main thread that we have failed.
					// The stream probably won't be reusable after this, although other streams that might still
					// be open with a reference to this ambient exception may retry to see if they can finish
					// reading the inner stream.
					ThrowAmbientException();

					DataBuffer dataBuffer = null;
					if (asyncTask == null)
					{
						// If we haven't yet read the # of sequential bytes required to enable async, we do a
						// read directly from the inner stream.
						if (sequentialBytesRead < SequentialBytesToEnableAsync)
						{
							dataBuffer = GetDataBuffer();
							dataBuffer.Length = InnerStream.Read(dataBuffer.Data, 0, dataBuffer.Capacity);
							if (dataBuffer.Length == 0)
							{
								// End of stream
								break;
							}
						}
						else
						{
							// Start reading from the inner stream into our queue 
							logger.Trace("Starting async task. Sequential bytes read = {0}", sequentialBytesRead);
							// A completed collection cannot be reused, so each new pump gets a
							// fresh queue with the same capacity.
							dataQueue = new BlockingCollection<DataBuffer>(dataQueue.BoundedCapacity);
							asyncTask = LongRunningTaskScheduler.Factory.StartNew(ReadFromInnerStream, cancellationToken);
						}
					}

					// Once some bytes have been copied, the call returns them rather than blocking
					// for more.
					if (dataBuffer == null && !dataQueue.TryTake(out dataBuffer, 0, cancellationToken))
					{
						// No data immediately available via async read ahead or Seek
						if (bytesRead > 0)
							break;

						if (!dataQueue.TryTake(out dataBuffer, Timeout, cancellationToken))
						{
							// Throw any ambient exception to signal to the main thread that we have failed
							ThrowAmbientException();

							// IsCompleted means the pump finished and the queue is drained, so
							// this is end of stream. Adding is only completed by the pump or by
							// StopAsyncTask.
							if (dataQueue.IsCompleted)
							{
								// End of stream
								break;
							}

							if (!dataQueue.IsAddingCompleted)
							{
								logger.Trace("AsyncReadStream timed out. Time-out is {0} ms", Timeout);
								if (Timeout == -1)
									throw new InvalidOperationException("We have officially entered the twilight zone!");
								throw new TimeoutException();
							}
						}
					}

					currentBuffer = dataBuffer;
					currentBufferOffset = 0;
				}

				var bytesToRead = Math.Min(currentBuffer.Length - currentBufferOffset, count);

				Buffer.BlockCopy(currentBuffer.Data, currentBufferOffset, buffer, offset, bytesToRead);

				offset += bytesToRead;
				count -= bytesToRead;
				bytesRead += bytesToRead;
				sequentialBytesRead += bytesToRead;
				currentBufferOffset += bytesToRead;

				if (currentBufferOffset >= currentBuffer.Length)
				{
					// Done with the current data buffer
					ReleaseBuffer(currentBuffer);
					currentBuffer = null;
				}
			}

			// Position advances only by the bytes actually returned. A return of 0 means end of
			// stream.
			position += bytesRead;
			return bytesRead;
		}

		private void ReadFromInnerStream()
		{
			try
			{
				while (InnerStream is Stream innerStream)
				{
					var dataBuffer = GetDataBuffer();
					dataBuffer.Length = innerStream.Read(dataBuffer.Data, 0, dataBuffer.Capacity);
					// A zero-length read ends the pump. The last buffer taken from the pool is not
					// returned to it.
					if (dataBuffer.Length <= 0
						|| dataQueue.IsAddingCompleted
						|| !dataQueue.TryAdd(dataBuffer, -1, cancellationToken))
					{
						// End of the stream (or stream truncated/cancelled)
						break;
					}
				}
			}
			catch (InvalidOperationException ioe)
			{
				if (!dataQueue.IsAddingCompleted)
					ambientException = ioe.PreserveStackTrace();
			}
			catch (OperationCanceledException)
			{
				logger.Debug("Async operation canceled");
			}
			catch (Exception e)
			{
				ambientException = e.PreserveStackTrace();
			}
			finally
			{
				dataQueue.CompleteAdding();
			}
		}

		/// <summary>
		/// Resets the sequential count, so reads after a seek are synchronous again until the
		/// threshold is reached anew.
		/// </summary>
		private void SeekInnerStream(long newPosition)
		{
			sequentialBytesRead = 0;
			// Position takes the value the inner stream reports, which may differ from the
			// requested one.
			position = InnerStream.Seek(newPosition, SeekOrigin.Begin);
			logger.Trace("Seeked inner stream to position {0}, ended at {1}", newPosition, position);

			if (currentBuffer != null)
			{
				ReleaseBuffer(currentBuffer);
				currentBuffer = null;
			}
		}
	}
}
