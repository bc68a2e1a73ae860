using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Streams.Advanced;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Validation;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Extension methods for the <see cref="Stream"/> class.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Progress notification for stream copies. Returning false cancels the copy.
        /// </summary>
        /// <param name="bytesCopied">The number of bytes copied so far.</param>
        /// <param name="bytesTotal">The total number of bytes to copy, or -1 if unknown.</param>
        /// <returns>True to continue copying; false to stop.</returns>
        public delegate bool StreamCopyProgressDelegate(long bytesCopied, long bytesTotal);

        #region Copying

        /// <summary>
        /// Copies the contents of this stream into another stream, using a provided buffer. The default buffer size is 64KB.
        /// Progress will be reported via a callback at regular intervals.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T CopyTo<T>(this Stream input, T output, StreamCopyProgressDelegate onProgress = null)
            where T : Stream
        {
            return input.CopyTo(output, -1, 64 * 1024, onProgress);
        }

        /// <summary>
        /// Copies the contents of this stream into another stream, using a provided buffer. The default buffer size is 64KB.
        /// Progress will be reported via a callback at regular intervals.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <param name="inputLength">The expected length of the input stream. -1 means unknown (determine at the start of copying).</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T CopyTo<T>(this Stream input, T output, long inputLength, StreamCopyProgressDelegate onProgress)
            where T : Stream
        {
            return input.CopyTo(output, inputLength, 64 * 1024, onProgress);
        }

        /// <summary>
        /// Copies at most length bytes of this stream into another stream; the copy ends earlier at
        /// the end of the input, so long.MaxValue copies the rest of the input.
        /// </summary>
        /// <returns>The output stream.</returns>
        public static T CopyTo<T>(this Stream input, T output, long length)
            where T : Stream
        {
            byte[] buffer = GCUtils.BufferManager.TakeBuffer(64 * 1024);
            try
            {
                for (long lengthToRead = length; lengthToRead > 0 && input.Read(buffer, 0, (int)Math.Min(buffer.Length, lengthToRead)) is int bytesRead && bytesRead > 0; lengthToRead -= bytesRead)
                {
                    output.Write(buffer, 0, bytesRead);
                }
            }
            finally
            {
                GCUtils.BufferManager.ReturnBuffer(buffer);
            }
            return output;
        }

        /// <summary>
        /// Copies the contents of this stream into another stream, using a provided buffer.
        /// Progress will be reported via a callback at regular intervals.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <param name="inputLength">The expected length of the input stream. -1 means unknown (determine at the start of copying).</param>
        /// <param name="bufferSize">The size of the buffer to read chunks into and write chunks from.</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T CopyTo<T>(this Stream input, T output, long inputLength, int bufferSize, StreamCopyProgressDelegate onProgress)
            where T : Stream
        {
            MemoryStream inputMemoryStream = input as MemoryStream;
            if (inputMemoryStream != null)
            {
                try
                {
                    inputMemoryStream.GetBuffer();
                }
                catch (UnauthorizedAccessException)
                {
                    inputMemoryStream = null;
                }
            }

            MemoryStream outputMemoryStream = output as MemoryStream;
            if (outputMemoryStream != null)
            {
                try
                {
                    outputMemoryStream.GetBuffer();
                }
                catch (UnauthorizedAccessException)
                {
                    outputMemoryStream = null;
                }
            }

            long bytesCopied = 0;
            long bytesTotal = inputLength;
            try
            {
                if (bytesTotal < 0 && input.CanSeek)
                {
                    try
                    {
                        bytesTotal = input.Length - input.Position;
                    }
                    catch (Exception)
                    {
                        bytesTotal = -1;
                    }
                }

                if (onProgress != null && !onProgress(0, bytesTotal))
                {
                    return output;
                }

                if (bytesTotal == 0)
                {
                    return output;
                }

                if (inputMemoryStream != null)
                {
                    if (outputMemoryStream != null)
                    {
                        outputMemoryStream.SetLength(outputMemoryStream.Position + bytesTotal);
                        System.Buffer.BlockCopy(inputMemoryStream.GetBuffer(), (int)inputMemoryStream.Position, outputMemoryStream.GetBuffer(), (int)outputMemoryStream.Position, (int)bytesTotal);
                        inputMemoryStream.Position += bytesTotal;
                        outputMemoryStream.Position += bytesTotal;
                        bytesCopied = bytesTotal;
                    }
                    else
                    {
                        if (output.CanSeek)
                        {
                            try
                            {
                                output.SetLength(output.Position + bytesTotal);
                            }
                            catch (NotSupportedException)
                            {
                                // Length of this stream cannot be set (e.g. HttpListenerResponseStream)
                            }
                            catch (IOException)
                            {
                                // Length of this stream cannot be set for some other error reason (e.g. file locked)
                            }
                        }
                        byte[] inputBuffer = inputMemoryStream.GetBuffer();
                        int inputOffset = (int)inputMemoryStream.Position;
                        if (onProgress != null)
                        {
                            for (long lengthToWrite = bytesTotal; (int)Math.Min(lengthToWrite, bufferSize) is int nextBlockSize && nextBlockSize > 0; lengthToWrite -= nextBlockSize)
                            {
                                output.Write(inputBuffer, inputOffset, nextBlockSize);
                                inputOffset += nextBlockSize;
                                inputMemoryStream.Position = inputOffset;
                                bytesCopied += nextBlockSize;
                                if (!onProgress(bytesCopied, bytesTotal))
                                {
                                    return output;
                                }
                            }
                        }
                        else
                        {
                            output.Write(inputBuffer, inputOffset, (int)bytesTotal);
                            inputMemoryStream.Position += bytesTotal;
                            bytesCopied = bytesTotal;
                        }
                    }
                }
                else if (outputMemoryStream != null && bytesTotal >= 0)
                {
                    int outputStart = (int)outputMemoryStream.Position;
                    outputMemoryStream.SetLength(outputStart + bytesTotal);
                    byte[] buffer = outputMemoryStream.GetBuffer();
                    if (onProgress != null)
                    {
                        for (long lengthToRead = bytesTotal; input.Read(buffer, outputStart, (int)Math.Min(lengthToRead, bufferSize)) is int bytesRead && bytesRead > 0; lengthToRead -= bytesRead)
                        {
                            outputStart += bytesRead;
                            bytesCopied += bytesRead;
                            if (!onProgress(bytesCopied, bytesTotal))
                            {
                                return output;
                            }
                        }
                    }
                    else
                    {
                        bytesCopied = input.ReadGreedy(buffer, outputStart, (int)bytesTotal);
                        outputStart += (int)bytesCopied;
                    }
                    outputMemoryStream.Position = outputStart;
                }
                else
                {
                    byte[] buffer = GCUtils.BufferManager.TakeBuffer(64 * 1024);
                    try
                    {
                        for (long lengthToRead = bytesTotal < 0 ? long.MaxValue : bytesTotal; lengthToRead > 0 && input.Read(buffer, 0, (int)Math.Min(buffer.Length, lengthToRead)) is int bytesRead && bytesRead > 0; lengthToRead -= bytesRead)
                        {
                            output.Write(buffer, 0, bytesRead);
                            bytesCopied += bytesRead;
                            if (onProgress != null && !onProgress(bytesCopied, bytesTotal))
                            {
                                return output;
                            }
                        }
                    }
                    finally
                    {
                        GCUtils.BufferManager.ReturnBuffer(buffer);
                    }
                }
            }
            finally
            {
                _ = onProgress?.Invoke(bytesCopied, bytesTotal);
            }
            return output;
        }

        /// <summary>
        /// Copies the contents of this stream into another stream, using two background threads and a provided buffer. The default buffer size is 64KB.
        /// Progress will be reported via a callback at regular intervals.
        /// If both streams are <see cref="MemoryStream"/>s, a non-asynchronous copy is performed instead since it will be faster.
        /// If the input stream length is known and is smaller than the buffer size, a non-asynchronous copy is performed instead since the read would block anyway.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T CopyToAsync<T>(this Stream input, T output, StreamCopyProgressDelegate onProgress)
            where T : Stream
        {
            return input.CopyToAsync(output, -1, onProgress);
        }

        /// <summary>
        /// Copies the contents of this stream into another stream, using two background threads and a provided buffer. The default buffer size is 64KB.
        /// Progress will be reported via a callback at regular intervals.
        /// If both streams are <see cref="MemoryStream"/>s, a non-asynchronous copy is performed instead since it will be faster.
        /// If the input stream length is known and is smaller than the buffer size, a non-asynchronous copy is performed instead since the read would block anyway.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <param name="inputLength">The expected length of the input stream. -1 means unknown (determine at the start of copying).</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T CopyToAsync<T>(this Stream input, T output, long inputLength, StreamCopyProgressDelegate onProgress)
            where T : Stream
        {
            return input.CopyToAsync(output, inputLength, 65536, onProgress);
        }

        /// <summary>
        /// Copies the contents of this stream into another stream, using two background threads and a provided buffer.
        /// Progress will be reported via a callback at regular intervals.
        /// If both streams are <see cref="MemoryStream"/>s, a non-asynchronous copy is performed instead since it will be faster.
        /// If the input stream length is known and is smaller than the buffer size, a non-asynchronous copy is performed instead since the read would block anyway.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <param name="inputLength">The expected length of the input stream. -1 means unknown (determine at the start of copying).</param>
        /// <param name="bufferSize">The size of the buffer to read chunks into and write chunks from.</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T CopyToAsync<T>(this Stream input, T output, long inputLength, int bufferSize, StreamCopyProgressDelegate onProgress)
           where T : Stream
        {
            return input.CopyToAsync(output, inputLength, bufferSize, 16, onProgress);
        }

        /// <summary>
        /// Copies the contents of this stream into another stream, using two background threads and a provided buffer.
        /// Progress will be reported via a callback at regular intervals.
        /// If both streams are <see cref="MemoryStream"/>s, a non-asynchronous copy is performed instead since it will be faster.
        /// If the input stream length is known and is smaller than the buffer size, a non-asynchronous copy is performed instead since the read would block anyway.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <param name="inputLength">The expected length of the input stream. -1 means unknown (determine at the start of copying).</param>
        /// <param name="bufferSize">The size of the buffer to read chunks into and write chunks from. This should be the largest buffer in the pipeline.</param>
        /// <param name="boundedCapacity">The maximum number of buffers that can be pending to read or write at a given instant.</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T CopyToAsync<T>(this Stream input, T output, long inputLength, int bufferSize, int boundedCapacity, StreamCopyProgressDelegate onProgress)
            where T : Stream
        {
            if (0 <= inputLength && inputLength < bufferSize * boundedCapacity)
            {
                // Overall length is too small for an asynchronous copy
                return input.CopyTo(output, inputLength, bufferSize, onProgress);
            }

            if (input is MemoryStream || output is MemoryStream)
            {
                // Impossible to do an asynchronous copy involving memory streams
                return input.CopyTo(output, inputLength, bufferSize, onProgress);
            }

            long bytesCopied = 0;
            long bytesTotal = inputLength;
            var cancellation = new CancellationTokenSource();
            try
            {
                if (input.CanSeek && bytesTotal < 0)
                {
                    try
                    {
                        bytesTotal = input.Length - input.Position;
                    }
                    catch (Exception)
                    {
                        bytesTotal = -1;
                    }
                }

                if (onProgress != null && !onProgress(0, bytesTotal))
                {
                    return output;
                }

                if (bytesTotal == 0)
                {
                    return output;
                }

                var dataQueue = new BlockingCollection<Tuple<byte[], int>>(boundedCapacity);
                var bufferQueue = new ConcurrentQueue<byte[]>();
                for (int i = 0; i < dataQueue.BoundedCapacity; ++i)
                {
                    bufferQueue.Enqueue(new byte[bufferSize]);
                }

                Task readTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        byte[] buffer;
                        while (!bufferQueue.TryDequeue(out buffer))
                        {
                            if (cancellation.IsCancellationRequested)
                            {
                                return;
                            }
                            Thread.Sleep(5);
                        }

                        for (long lengthToRead = bytesTotal < 0 ? long.MaxValue : bytesTotal; !cancellation.IsCancellationRequested && input.Read(buffer, 0, (int)Math.Min(buffer.Length, lengthToRead)) is int bytesRead && bytesRead > 0; lengthToRead -= bytesRead)
                        {
                            dataQueue.Add(Tuple.Create(buffer, bytesRead));
                            while (!bufferQueue.TryDequeue(out buffer))
                            {
                                if (cancellation.IsCancellationRequested)
                                {
                                    return;
                                }
                                Thread.Sleep(5);
                            }
                        }
                    }
                    finally
                    {
                        dataQueue.CompleteAdding();
                    }
                });

                while (dataQueue.TryTake(out Tuple<byte[], int> nextBuffer, Timeout.Infinite))
                {
                    output.Write(nextBuffer.Item1, 0, nextBuffer.Item2);
                    bufferQueue.Enqueue(nextBuffer.Item1);
                    bytesCopied += nextBuffer.Item2;
                    if (onProgress != null && !onProgress(bytesCopied, bytesTotal))
                    {
                        // Caller requested a cancellation
                        return output;
                    }
                }
                readTask.GetAwaiter().GetResult();
            }
            finally
            {
                // Stops the reader waiting for free buffers when the copy ends early or a write fails
                cancellation.Cancel();
                _ = onProgress?.Invoke(bytesCopied, bytesTotal);
            }
            return output;
        }

        /// <summary>
        /// Seeks to the first byte of this stream and then copies all of its contents into another stream.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="output">The output stream.</param>
        /// <returns>The output stream.</returns>
        public static T CopyFromStartTo<T>(this Stream input, T output)
            where T : Stream
        {
            input.Require(nameof(input)).NotNull();

            input.Position = 0;
            return input.CopyTo(output, null);
        }

        /// <summary>
        /// Copies the contents of a file into this stream.
        /// </summary>
        /// <typeparam name="T">The type of the output stream.</typeparam>
        /// <param name="output">The output stream.</param>
        /// <param name="path">The path of the file to copy from.</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T LoadFromFile<T>(this T output, string path, StreamCopyProgressDelegate onProgress = null)
            where T : Stream
        {
            output.Require(nameof(output)).NotNull();
            path.Require(nameof(path)).NotNullOrEmpty();

            using (FileStream fileStream = Storage.ReadUncachedFile(path))
            {
                _ = fileStream.CopyTo(output, onProgress);
            }

            return output;
        }

        /// <summary>
        /// Copies the contents of this stream into a file.
        /// </summary>
        /// <typeparam name="T">The type of the input stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="path">The path of the file to write to.</param>
        /// <param name="onProgress">Delegate to call for progress notification.</param>
        /// <returns>The output stream.</returns>
        public static T SaveToFile<T>(this T input, string path, StreamCopyProgressDelegate onProgress = null)
            where T : Stream
        {
            input.Require(nameof(input)).NotNull();
            path.Require(nameof(path)).NotNullOrEmpty();

            using (FileStream fileStream = Storage.CreateFile(path, 0L))
            {
                _ = input.CopyTo(fileStream, onProgress);
            }

            return input;
        }

        /// <summary>
        /// Seeks to the first byte of this stream and then copies all of its contents into into a file.
        /// </summary>
        /// <typeparam name="T">The type of the input stream.</typeparam>
        /// <param name="input">The input stream.</param>
        /// <param name="path">The path of the file to write to.</param>
        /// <returns>The output stream.</returns>
        public static T SaveToFileFromStart<T>(this T input, string path)
            where T : Stream
        {
            input.Require(nameof(input)).NotNull();

            input.Position = 0;
            return input.SaveToFile(path);
        }

        #endregion

        #region Reading and Deserialization

        /// <summary>
        /// Skips a certain number of bytes in this stream, until we get to the target position, using <see cref="Stream.Seek(long, SeekOrigin)"/> if possible or else multiple calls to <see cref="Stream.Read(byte[], int, int)"/>.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="count">The number of bytes to skip.</param>
        /// <param name="allowSeeking">If set to true, the stream will be skipped using <see cref="Stream.Seek(long, SeekOrigin)"/> if possible.</param>
        /// <returns>The actual number of bytes skipped.</returns>
        public static long Skip(this Stream stream, long count, bool allowSeeking = true)
        {
            if (count == 0)
            {
                return 0;
            }

            if (allowSeeking && stream.CanSeek)
            {
                long originalPosition = stream.Position;
                try
                {
                    return stream.Seek(count, SeekOrigin.Current) - originalPosition;
                }
                catch (IOException)
                {
                    // Seek failed (e.g. HttpListenerResponseStream)
                }
                catch (ArgumentException)
                {
                    // Seek failed (e.g. SlaveBlockDeviceInputStream)
                }
            }

            if (!stream.CanRead)
            {
                throw new ArgumentException("A readable or seekable stream is required to skip a range of bytes.", nameof(stream));
            }

            if (count < 0)
            {
                throw new ArgumentException("A non-seekable stream can only be skipped in the forward direction (count must be > 0).", nameof(count));
            }

            long actualCount = 0;
            byte[] skipBuffer = GCUtils.BufferManager.TakeBuffer(64 * 1024);
            try
            {
                long bufferSize = skipBuffer.Length;
                for (int bytesRead; count > 0 && (bytesRead = stream.Read(skipBuffer, 0, (int)Math.Min(count, bufferSize))) > 0; actualCount += bytesRead, count -= bytesRead)
                {
                }
            }
            finally
            {
                GCUtils.BufferManager.ReturnBuffer(skipBuffer);
            }
            return actualCount;
        }

        /// <summary>
        /// Positions at the requested stream position. If the destination position is before the current position, <see cref="Stream.Seek(long, SeekOrigin)"/>
        /// will be attempted if possible. If the stream does not support seeking or an exception is thrown by the seek method, the stream will be skipped
        /// forwards using <see cref="Skip(Stream, long, bool)"/>.
        /// </summary>
        /// <typeparam name="T">The type of stream.</typeparam>
        /// <param name="stream">The stream.</param>
        /// <param name="position">The exact position to seek to.</param>
        /// <returns>The stream.</returns>
        /// <exception cref="IOException">Cannot change stream position to the specified value.</exception>
        public static T SeekExactly<T>(this T stream, long position)
            where T : Stream
        {
            long actual = stream.CanSeek || position < stream.Position ?
                stream.Seek(position, SeekOrigin.Begin) :
                stream.Position + stream.Skip(position - stream.Position);
            return actual != position ? throw new IOException($"Unable to seek to position {position:N0} (reached {actual:N0} instead)") : stream;
        }

        /// <summary>
        /// Reads a sequence of bytes from this input stream into an array.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="buffer">A byte array. When this method returns, this buffer contains the requested block of bytes in elements <c>[0]</c> to <c>[buffer.Length - 1]</c>.</param>
        /// <returns>The total number of the bytes read into <paramref name="buffer"/>. If the end of the stream has been reached, this can be 0.</returns>
        public static int Read(this Stream stream, byte[] buffer)
        {
            return stream.Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Based upon https://msdn.microsoft.com/en-us/library/system.io.stream.read.aspx#Anchor_2.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="buffer">When this method returns, this buffer contains the requested block of bytes in elements <c>[0]</c> to <c>[buffer.Length - 1]</c>.</param>
        /// <returns>The total number of the bytes read into <paramref name="buffer"/>. If the end of the stream has been reached, this can be smaller than the requested amount.</returns>
        public static int ReadGreedy(this Stream stream, byte[] buffer)
        {
            return stream.ReadGreedy(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads a sequence of bytes from this input stream into an array, even if more trips to the input stream are required.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="buffer">A byte array. When this method returns, this buffer contains the requested block of bytes starting at <c>[<paramref name="offset"/>]</c> for <paramref name="offset"/> bytes.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin storing the data read from this stream.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>The total number of the bytes read into <paramref name="buffer"/>. If the end of the stream has been reached, this can be smaller than the requested amount.</returns>
        public static int ReadGreedy(this Stream stream, byte[] buffer, int offset, int count)
        {
            int result = 0;
            while (count > 0)
            {
                int bytesRead = stream.Read(buffer, offset, count);
                if (bytesRead == 0)
                {
                    // Ran out of data
                    break;
                }
                result += bytesRead;
                offset += bytesRead;
                count -= bytesRead;
            }
            return result;
        }

        public static async Task<int> ReadGreedyAsync(this Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            int result = 0;
            while (count > 0)
            {
                int bytesRead = await stream.ReadAsync(buffer, offset, count, cancellationToken);
                if (bytesRead == 0)
                {
                    // Ran out of data
                    break;
                }
                result += bytesRead;
                offset += bytesRead;
                count -= bytesRead;
            }
            return result;
        }

        /// <summary>
        /// Reads a sequence of bytes from this input stream into and returns a byte array.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="buffer">A byte array. When this method returns, <paramref name="buffer"/> contains count bytes read from the current source.</param>
        /// <returns>The byte array.</returns>
        public static byte[] ReadBuffer(this Stream stream, byte[] buffer)
        {
            return stream.ReadBuffer(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads a sequence of bytes from this input stream into and returns a byte array.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="buffer">A byte array. When this method returns, <paramref name="buffer"/> contains count bytes read from the current source.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin storing the data read from the current stream.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>The byte array.</returns>
        public static byte[] ReadBuffer(this Stream stream, byte[] buffer, int offset, int count)
        {
            if (count > 0)
            {
                int bytesRead = stream.ReadGreedy(buffer, offset, count);
                if (bytesRead < count)
                {
                    throw new EndOfStreamException(string.Format(Resources.Attempted_to_read_x_bytes_past_the_end_of_the_stream_only_y_of_z_bytes_could_be_read, bytesRead, count, count - bytesRead));
                }
            }
            return buffer;
        }

        /// <summary>
        /// Reads a sequence of bytes from the current stream into a new byte array.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="count">The number of bytes to be read from the current stream.</param>
        /// <returns>A byte array.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="count"/> exceeds the hard coded maximum that can be read in one I/O operation.</exception>
        public static byte[] ReadBytes(this Stream stream, int count)
        {
            if (0 <= count && count <= MaxByteArrayLength)
            {
                byte[] result = new byte[count];
                _ = stream.ReadBuffer(result, 0, count);
                return result;
            }

            Stream innerStream = stream is WrapperStream wrapperStream ? wrapperStream.InnermostStream : stream;
            string name = innerStream is FileStream fileStream ? fileStream.Name : stream.GetType().Name;
            throw new ArgumentOutOfRangeException(nameof(count), $"Attempted to read {count} bytes into memory from {name}");
        }

        /// <summary>
        /// Reads a sequence of bytes from the current stream into a new byte array.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="buffer">A byte array. When this method returns, <paramref name="buffer"/> contains count bytes read from the current source.</param>
        /// <param name="offset">Offset into the buffer at which to begin storing stream data.</param>
        /// <param name="count">The number of bytes to be read from the current stream.</param>
        /// <returns>A byte array.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="count"/> exceeds the hard coded maximum that can be read in one I/O operation.</exception>
        public static byte[] ReadBytes(this Stream stream, ref byte[] buffer, int offset, int count)
        {
            int totalCount = offset + count;
            if (totalCount > MaxByteArrayLength)
            {
                Stream innerStream = stream is WrapperStream wrapperStream ? wrapperStream.InnermostStream : stream;
                string name = innerStream is FileStream fileStream ? fileStream.Name : stream.GetType().Name;
                throw new ArgumentOutOfRangeException(nameof(count), $"Attempted to read {count} bytes into memory from {name}");
            }

            if (buffer == null || buffer.Length < totalCount)
            {
                Array.Resize(ref buffer, totalCount);
            }

            _ = stream.ReadBuffer(buffer, offset, count);
            return buffer;
        }

        /// <summary>
        /// Reads a segment header and interprets its value as a byte length.
        /// Then, reads a sequence of bytes from the current stream into a new byte array.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="headerFormat">The format of the segment header.</param>
        /// <returns>A byte array.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="headerFormat"/> was not a valid enum value.</exception>
        public static byte[] ReadBytes(this Stream stream, SegmentHeaderFormat headerFormat = SegmentHeaderFormat.UInt8)
        {
            return stream.ReadBytes((int)stream.ReadSegmentLengthHeader(headerFormat));
        }

        /// <summary>
        /// Reads a byte and returns it as an unsigned 8-bit integer.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <returns>The byte.</returns>
        /// <exception cref="EndOfStreamException">End of stream reached before requested data could be read.</exception>
        /// <exception cref="ObjectDisposedException">Stream has been closed.</exception>
        /// <exception cref="IOException">IO error occurred.</exception>
        public static byte ReadUInt8(this Stream stream)
        {
            int value = stream.ReadByte();
            return value < 0 ? throw new EndOfStreamException() : unchecked((byte)value);
        }

        /// <summary>
        /// Reads a sequence of bytes from this input stream into and returns a GUID.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <returns>The GUID.</returns>
        public static Guid ReadGuid(this Stream stream)
        {
            return AdvancedExtensions.ReadGuid(stream, new byte[16]);
        }

        /// <summary>
        /// Reads a single byte from this input stream into and returns a boolean value.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <returns>The boolean value.</returns>
        public static bool ReadBool(this Stream stream)
        {
            byte[] buffer = new byte[1];
            _ = stream.ReadBuffer(buffer, 0, 1);
            return buffer[0] > 0;
        }

        /// <summary>
        /// Reads a sequence of bytes from this input stream into and returns a Character.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <returns>The Character.</returns>
        public static char ReadChar(this Stream stream)
        {
            byte[] buffer = new byte[2];
            _ = stream.ReadBuffer(buffer, 0, 2);
            return BitConverter.ToChar(buffer, 0);
        }

        /// <summary>
        /// Reads a sequence of bytes from this input stream into and returns an ASCII character.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <returns>The character.</returns>
        public static char ReadAsciiChar(this Stream stream)
        {
            byte[] buffer = new byte[1];
            _ = stream.ReadBuffer(buffer, 0, 1);
            return unchecked((char)buffer[0]);
        }

        /// <summary>
        /// Reads a header and calculates the expected length of the segment.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="headerFormat">The byte length of a header format.</param>
        /// <returns>The length of the segment header.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="headerFormat"/> was not a valid enum value.</exception>
        public static long ReadSegmentLengthHeader(this Stream stream, SegmentHeaderFormat headerFormat)
        {
            switch (headerFormat)
            {
                case SegmentHeaderFormat.NoHeader:
                    return 0;
                case SegmentHeaderFormat.UInt8:
                    return stream.ReadUInt8();
                case SegmentHeaderFormat.Int16Intel:
                    return stream.ReadInt16(ByteOrder.LittleEndian);
                case SegmentHeaderFormat.Int16Network:
                    return stream.ReadInt16(ByteOrder.BigEndian);
                case SegmentHeaderFormat.UInt16Intel:
                    return unchecked((ushort)stream.ReadInt16(ByteOrder.LittleEndian));
                case SegmentHeaderFormat.UInt16Network:
                    return unchecked((ushort)stream.ReadInt16(ByteOrder.BigEndian));
                case SegmentHeaderFormat.Int32Intel:
                    return stream.ReadInt32(ByteOrder.LittleEndian);
                case SegmentHeaderFormat.Int32Network:
                    return stream.ReadInt32(ByteOrder.BigEndian);
                case SegmentHeaderFormat.Int64Intel:
                    return stream.ReadInt64(ByteOrder.LittleEndian);
                case SegmentHeaderFormat.Int64Network:
                    return stream.ReadInt64(ByteOrder.BigEndian);
                default:
                    throw new ArgumentOutOfRangeException(nameof(headerFormat));
            }
        }

        #endregion

        #region Writing and Serialization

        public static T Write<T>(this T stream, byte[] buffer)
            where T : Stream
        {
            if (buffer != null)
            {
                int count = buffer.Length;
                if (count > 0)
                {
                    stream.Write(buffer, 0, count);
                }
            }
            return stream;
        }

        public static T WriteGuid<T>(this T stream, Guid value)
            where T : Stream
        {
            return AdvancedExtensions.WriteGuid(stream, value, new byte[16]);
        }

        public static T WriteBool<T>(this T stream, bool value)
            where T : Stream
        {
            _ = Write(stream, BitConverter.GetBytes(value));
            return stream;
        }

        public static T WriteChar<T>(this T stream, char value)
            where T : Stream
        {
            _ = Write(stream, BitConverter.GetBytes(value));
            return stream;
        }

        public static short ReadInt16(this Stream stream)
        {
            return AdvancedExtensions.ReadInt16(stream, new byte[2], 0);
        }

        public static ushort ReadUInt16(this Stream stream)
        {
            return AdvancedExtensions.ReadUInt16(stream, new byte[2], 0);
        }

        public static int ReadInt32(this Stream stream)
        {
            return AdvancedExtensions.ReadInt32(stream, new byte[4], 0);
        }

        public static uint ReadUInt32(this Stream stream)
        {
            return AdvancedExtensions.ReadUInt32(stream, new byte[4], 0);
        }

        public static long ReadInt64(this Stream stream)
        {
            return AdvancedExtensions.ReadInt64(stream, new byte[8], 0);
        }

        public static ulong ReadUInt64(this Stream stream)
        {
            return AdvancedExtensions.ReadUInt64(stream, new byte[8], 0);
        }

        public static T WriteUInt8<T>(this T stream, byte value)
            where T : Stream
        {
            stream.WriteByte(value);
            return stream;
        }

        public static T WriteInt16<T>(this T stream, short value)
            where T : Stream
        {
            return AdvancedExtensions.WriteInt16(stream, value, new byte[2], 0);
        }

        public static T WriteUInt16<T>(this T stream, ushort value)
            where T : Stream
        {
            return AdvancedExtensions.WriteUInt16(stream, value, new byte[2], 0);
        }

        public static T WriteInt32<T>(this T stream, int value)
            where T : Stream
        {
            return AdvancedExtensions.WriteInt32(stream, value, new byte[4], 0);
        }

        public static T WriteUInt32<T>(this T stream, uint value)
            where T : Stream
        {
            return AdvancedExtensions.WriteUInt32(stream, value, new byte[4], 0);
        }

        public static T WriteInt64<T>(this T stream, long value)
            where T : Stream
        {
            return AdvancedExtensions.WriteInt64(stream, value, new byte[8], 0);
        }

        public static T WriteUInt64<T>(this T stream, ulong value)
            where T : Stream
        {
            return AdvancedExtensions.WriteUInt64(stream, value, new byte[8], 0);
        }

        #endregion

        #region Text Conversion

        /// <summary>
        /// Reads a fixed number of bytes from the specified stream object into a buffer. This method reads a fixed number of bytes from the current position of the stream.
        /// These bytes are interpreted as a string and returned.
        /// This method uses UTF-8 encoding.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="length">The number of bytes to read (or zero).</param>
        /// <returns>The string.</returns>
        public static string ReadString(this Stream stream, int length)
        {
            return stream.ReadString(length, Encoding.UTF8);
        }

        /// <summary>
        /// Reads a fixed number of bytes from the specified stream object into a buffer. This method reads a fixed number of bytes from the current position of the stream.
        /// These bytes are interpreted as a string and returned.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="length">The number of bytes to read (or zero).</param>
        /// <param name="encoding">An encoding, for example <see cref="Encoding.UTF8"/> or <see cref="Encoding.ASCII"/>.</param>
        /// <returns>The string.</returns>
        public static string ReadString(this Stream stream, int length, Encoding encoding)
        {
            if (length > 0)
            {
                byte[] buffer = stream.ReadBytes(length);
                return encoding.GetString(buffer, 0, length);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads a segment header and determines the length of the segment.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="headerFormat">The format of the segment header.</param>
        /// <returns>The string.</returns>
        public static string ReadString(this Stream stream, SegmentHeaderFormat headerFormat = SegmentHeaderFormat.UInt8)
        {
            return stream.ReadString(headerFormat, Encoding.UTF8);
        }

        /// <summary>
        /// Reads a segment header and determines the length of the segment.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="headerFormat">The format of the segment header.</param>
        /// <param name="encoding">An encoding, for example <see cref="Encoding.UTF8"/> or <see cref="Encoding.ASCII"/>.</param>
        /// <returns>The string.</returns>
        public static string ReadString(this Stream stream, SegmentHeaderFormat headerFormat, Encoding encoding)
        {
            return stream.ReadString((int)stream.ReadSegmentLengthHeader(headerFormat), encoding);
        }

        /// <summary>
        /// Reads header lines from the stream in the same format that HTTP uses. i.e. X-HEADER-NAME: header value
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <returns>The header values keyed by header name, ignoring case.</returns>
        public static System.Collections.Generic.Dictionary<string, string> ReadHeaderLines(this Stream stream)
        {
            System.Collections.Generic.Dictionary<string, string> collection = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string headerLine = stream.ReadHttpHeaderLine();
            int headerLines = 0;
            while (!Formatting.IsNullOrEmpty(headerLine))
            {
                int colonIndex = headerLine.IndexOf(':');
                if (colonIndex > 0)
                {
                    string headerValue = string.Empty;
                    if (colonIndex < headerLine.Length - 1)
                    {
                        if (headerLine[colonIndex + 1] == ' ')
                        {
                            headerValue = headerLine.Substring(colonIndex + 2);
                        }
                        else
                        {
                            headerValue = headerLine.Substring(colonIndex + 1);
                        }
                    }
                    collection[headerLine.Remove(colonIndex)] = headerValue;
                }

                if (++headerLines > 1000)
                {
                    throw new HttpException(431, "Request Header Fields Too Large", 0);
                }
                headerLine = stream.ReadHttpHeaderLine();
            }

            return collection;
        }

        /// <summary>
        /// Reads a single header line in the same format that HTTP uses. i.e. X-HEADER-NAME: header value
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <returns>The header line.</returns>
        public static string ReadHttpHeaderLine(this Stream stream)
        {
            byte[] buffer = GCUtils.BufferManager.TakeBuffer(MaxHttpHeaderLineLength);
            int count = 0;
            while (stream.Read(buffer, count, 1) > 0)
            {
                byte b = buffer[count];
                if (b == '\r')
                {
                    continue;
                }
                if (b == '\n')
                {
                    break;
                }
                if (++count == MaxHttpHeaderLineLength)
                {
                    throw new HttpException(431, "Request Header Fields Too Large", 0);
                }
            }
            if (count == 0)
            {
                GCUtils.BufferManager.ReturnBuffer(buffer);
                return string.Empty;
            }

            char[] chars = new char[count];
            for (int i = 0; i < count; i++)
            {
                chars[i] = (char)buffer[i];
            }
            GCUtils.BufferManager.ReturnBuffer(buffer);
            return new string(chars);
        }

        public static string ReadLine(this Stream stream)
        {
            return stream.ReadLine(Encoding.UTF8);
        }

        public static string ReadLine(this Stream stream, Encoding encoding, int maxLength = int.MaxValue)
        {
            if (encoding != Encoding.UTF8 && encoding != Encoding.ASCII)
            {
                throw new NotSupportedException(encoding.EncodingName + " encoding is not supported");
            }

            using (MemoryStream result = new MemoryStream())
            {
                for (int b; (b = stream.ReadByte()) >= 0;)
                {
                    if (result.Length >= maxLength)
                    {
                        throw new ArgumentException("Line too long", nameof(stream));
                    }
                    while (b == '\r')
                    {
                        if ((b = stream.ReadByte()) < 0)
                        {
                            break;
                        }
                    }
                    if (b < 0 || b == '\n')
                    {
                        break;
                    }
                    result.WriteByte(unchecked((byte)b));
                }
                return result.ContentsAsString(encoding);
            }
        }

        public static void WriteLine(this Stream stream, string line)
        {
            stream.WriteLine(line, Encoding.UTF8);
        }

        public static void WriteLine(this Stream stream, string line, Encoding encoding)
        {
            byte[] lineBytes = encoding.GetBytes(line);
            if (lineBytes.Length > 0)
            {
                stream.Write(lineBytes, 0, lineBytes.Length);
            }

            byte[] crlfBytes = encoding.GetBytes("\r\n");
            stream.Write(crlfBytes, 0, crlfBytes.Length);
        }

        #endregion

        #region Buffering, Async and Bounded Streams

        /// <summary>
        /// Wraps a stream with a buffer stream to increase performance of small reads and writes, unless it already has an internal buffer.
        /// </summary>
        /// <param name="stream">The stream to buffer.</param>
        /// <param name="bufferSize">The size of the buffer to use.</param>
        /// <returns>The created buffer stream, or the stream if it is already buffered.</returns>
        public static Stream Buffer(this Stream stream, int bufferSize)
        {
            return stream.Buffer(false, bufferSize);
        }

        /// <summary>
        /// Wraps a stream with a buffer stream to increase performance of small reads and writes, unless it already has an internal buffer.
        /// </summary>
        /// <param name="stream">The stream to buffer.</param>
        /// <param name="leaveInnerStreamOpen">Indicates whether the inner stream is left open when the wrapper stream is disposed.</param>
        /// <param name="bufferSize">The size of the buffer to use.</param>
        /// <returns>The created buffer stream, or the stream if it is already buffered.</returns>
        public static WrapperStream Buffer(this Stream stream, bool leaveInnerStreamOpen = false, int bufferSize = 64 * 1024)
        {
            if (StreamHasOwnBuffer(stream))
            {
                return leaveInnerStreamOpen
                    ? DoNotClose(stream)
                    : stream is WrapperStream wrapperStream ? wrapperStream : new WrapperStream(stream, false);
            }

            return new BufferStream(stream, leaveInnerStreamOpen, bufferSize);
        }

        private static bool StreamHasOwnBuffer(Stream stream)
        {
            return stream != null
                && (stream is FileStream
                    || stream is BufferStream
                    || stream is BufferedStream
                    || (stream is WrapperStream wrapperStream && wrapperStream.HasOwnBuffer)
                    || (stream is SegmentStream segmentStream && StreamHasOwnBuffer(segmentStream.InnerStream)));
        }

        private static bool asyncEnabled = AppDotConfig.GetAppSetting("AsyncStreamsEnabled", Environment.ProcessorCount >= 2);
        private static long asyncThreshold = AppDotConfig.GetAppSetting("AsyncStreamsThreshold", 1048576L); //1024 * 1024;

        /// <summary>
        /// The largest number of bytes that may be read into memory in one operation.
        /// </summary>
        public static int MaxByteArrayLength = AppDotConfig.GetAppSetting("MaxByteArrayLength", 536870912);

        /// <summary>
        /// The largest number of bytes allowed in a single HTTP header line.
        /// </summary>
        public static readonly int MaxHttpHeaderLineLength = AppDotConfig.GetAppSetting("MaxHttpHeaderLineLength", 8192);

        /// <summary>
        /// Gets or sets a value indicating whether async streams are enabled.
        /// </summary>
        public static bool AsyncEnabled
        {
            get => Extensions.asyncEnabled;
            set => Extensions.asyncEnabled = value;
        }

        /// <summary>
        /// Gets or sets the threshold above which async streams become active.
        /// </summary>
        public static long AsyncThreshold
        {
            get => Extensions.asyncThreshold;
            set => Extensions.asyncThreshold = value;
        }

        /// <summary>
        /// Converts a <see cref="Stream.BeginRead(byte[], int, int, AsyncCallback, object)"/> and <see cref="Stream.EndRead(IAsyncResult)"/> operation into a task.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="buffer">A byte array. When this method returns, this buffer contains the requested block of bytes in elements <c>[0]</c> to <c>[buffer.Length - 1]</c>.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin storing the data read from this stream.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>A task wrapper around an asynchronous read operation.</returns>
        public static Task<int> ReadTask(this Stream stream, byte[] buffer, int offset, int count, TaskCreationOptions taskCreationOptions = TaskCreationOptions.None)
        {
            return Task<int>.Factory.FromAsync(stream.BeginRead, stream.EndRead, buffer, offset, count, null, taskCreationOptions);
        }

        /// <summary>
        /// Converts a <see cref="Stream.BeginWrite(byte[], int, int, AsyncCallback, object)"/> and <see cref="Stream.EndWrite(IAsyncResult)"/> operation into a task.
        /// </summary>
        /// <param name="stream">The input stream.</param>
        /// <param name="buffer">An array of bytes. This method copies <paramref name="count"/> bytes from <paramref name="buffer"/> to the current stream.</param>
        /// <param name="offset">The byte offset in <paramref name="buffer"/> at which to begin copying bytes to the current stream.</param>
        /// <param name="count">The number of bytes to be written to the current stream.</param>
        /// <returns>A task wrapper around an asynchronous write operation.</returns>
        public static Task WriteTask(this Stream stream, byte[] buffer, int offset, int count, TaskCreationOptions taskCreationOptions = TaskCreationOptions.None)
        {
            return Task.Factory.FromAsync(stream.BeginWrite, stream.EndWrite, buffer, offset, count, null, taskCreationOptions);
        }

        /// <summary>
        /// Wraps a stream with a <see cref="AsyncReadStream"/>, forcing asynchronous reads, unless asynchronous streams are disabled or the estimated length of the stream is below the threshold.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        /// <param name="leaveInnerStreamOpen">Indicates whether to leave the inner stream open when the wrapper stream is closed.</param>
        /// <param name="estimatedSize">The estimated length of the stream, or -1 to attempt to query the current length.</param>
        /// <param name="bufferIfNotAsync">If set to true, the stream will be buffered if it is not wrapped with an asynchronous stream.</param>
        /// <returns>An asynchronous read stream, or a buffer stream if the stream is not wrapped with an asynchronous stream.</returns>
        public static WrapperStream AsyncRead(this Stream stream, bool leaveInnerStreamOpen = false, long estimatedSize = -1, bool bufferIfNotAsync = false)
        {
            return stream.AsyncRead(CancellationToken.None, leaveInnerStreamOpen, estimatedSize, bufferIfNotAsync);
        }

        /// <summary>
        /// Wraps a stream with a <see cref="AsyncReadStream"/>, forcing asynchronous reads, unless asynchronous streams are disabled or the estimated length of the stream is below the threshold.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        /// <param name="cancellationToken">A cancellation token to pass to the internal pipe writing task, or <see cref="CancellationToken.None"/> to run to completion.</param>
        /// <param name="leaveInnerStreamOpen">Indicates whether to leave the inner stream open when the wrapper stream is closed.</param>
        /// <param name="estimatedSize">The estimated length of the stream, or -1 to attempt to query the current length.</param>
        /// <param name="bufferIfNotAsync">If set to true, the stream will be buffered if it is not wrapped with an asynchronous stream.</param>
        /// <returns>An asynchronous stream, or a buffer stream if the stream is not wrapped with an asynchronous stream.</returns>
        public static WrapperStream AsyncRead(this Stream stream, CancellationToken cancellationToken, bool leaveInnerStreamOpen = false, long estimatedSize = -1, bool bufferIfNotAsync = false)
        {
            if (estimatedSize < 0 && asyncEnabled && stream.CanSeek)
            {
                try
                {
                    estimatedSize = stream.Length;
                }
                catch (SystemException)
                {
                    // Ignore and don't wrap
                }
            }

            return stream.Async(leaveInnerStreamOpen, true, cancellationToken, estimatedSize, bufferIfNotAsync);
        }

        /// <summary>
        /// Wraps a stream with a <see cref="AsyncWriteStream"/>, forcing asynchronous writes.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        /// <param name="leaveInnerStreamOpen">Indicates whether to leave the inner stream open when the wrapper stream is closed.</param>
        /// <param name="estimatedSize">The estimated length of the stream, or -1 if unknown.</param>
        /// <param name="bufferIfNotAsync">If set to true, the stream will be buffered if it is not wrapped with an asynchronous stream.</param>
        /// <returns>An asynchronous stream, or a buffer stream if the stream is not wrapped with an asynchronous stream.</returns>
        public static WrapperStream AsyncWrite(this Stream stream, bool leaveInnerStreamOpen = false, long estimatedSize = -1, bool bufferIfNotAsync = false)
        {
            return AsyncWrite(stream, CancellationToken.None, leaveInnerStreamOpen, estimatedSize, bufferIfNotAsync);
        }

        /// <summary>
        /// Wraps a stream with a <see cref="AsyncWriteStream"/>, forcing asynchronous writes.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        /// <param name="cancellationToken">A cancellation token to pass to the internal pipe writing task, or <see cref="CancellationToken.None"/> to run to completion.</param>
        /// <param name="leaveInnerStreamOpen">Indicates whether to leave the inner stream open when the wrapper stream is closed.</param>
        /// <param name="estimatedSize">The estimated length of the stream, or -1 if unknown.</param>
        /// <param name="bufferIfNotAsync">If set to true, the stream will be buffered if it is not wrapped with an asynchronous stream.</param>
        /// <returns>An asynchronous stream, or a buffer stream if the stream is not wrapped with an asynchronous stream.</returns>
        public static WrapperStream AsyncWrite(this Stream stream, CancellationToken cancellationToken, bool leaveInnerStreamOpen = false, long estimatedSize = -1, bool bufferIfNotAsync = false)
        {
            return stream.Async(leaveInnerStreamOpen, false, cancellationToken, estimatedSize, bufferIfNotAsync);
        }

        private static WrapperStream Async(this Stream stream, bool leaveInnerStreamOpen, bool readNotWrite, CancellationToken cancellationToken, long estimatedSize, bool bufferIfNotAsync)
        {
            if (!asyncEnabled || (0L <= estimatedSize && estimatedSize < asyncThreshold))
            {
                return bufferIfNotAsync
                    ? stream.Buffer(leaveInnerStreamOpen)
                    : leaveInnerStreamOpen ? stream.DoNotClose() : stream is WrapperStream wrapperStream ? wrapperStream : new WrapperStream(stream, false);
            }

            if (readNotWrite)
            {
                return stream is AsyncReadStream asyncReadStream
                    ? leaveInnerStreamOpen ? stream.DoNotClose() : asyncReadStream
                    : new AsyncReadStream(stream, leaveInnerStreamOpen, cancellationToken, 64 * 1024, (int)(Extensions.asyncThreshold / (64 * 1024)));
            }

            return stream is AsyncWriteStream asyncWriteStream
                ? leaveInnerStreamOpen ? stream.DoNotClose() : asyncWriteStream
                : new AsyncWriteStream(stream, leaveInnerStreamOpen, cancellationToken, 64 * 1024, (int)(Extensions.asyncThreshold / (64 * 1024)));
        }

        /// <summary>
        /// Wraps a stream with another, forcing the stream to be left open. The stream can still be closed explicitly.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        /// <returns>The wrapped stream.</returns>
        public static WrapperStream DoNotClose(this Stream stream)
        {
            return new WrapperStream(stream, true);
        }

        #endregion

        #region Other

        private static readonly FieldInfo FileNameFieldInfo = typeof(FileStream).GetField("_fileName", BindingFlags.Instance | BindingFlags.NonPublic) ??
            typeof(FileStream).GetField("_path", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Sets the name of the file associated with the specified file stream.
        /// </summary>
        /// <typeparam name="T">The type of file stream.</typeparam>
        /// <param name="stream">The file stream.</param>
        /// <param name="name">The new name.</param>
        /// <returns>The file stream.</returns>
        public static T SetName<T>(this T stream, string name)
            where T : FileStream
        {
            if (FileNameFieldInfo != null)
            {
                FileNameFieldInfo.SetValue(stream, name);
            }
            return stream;
        }

        private static readonly FieldInfo FileHandleExposedFieldInfo = typeof(FileStream).GetField("_exposedHandle", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// If this stream has lit the internal exposed handle flag on the <see cref="FileStream"/>, clears that flag so that the stream will not be synchronously closed when finalled.
        /// </summary>
        /// <typeparam name="T">The type of file stream.</typeparam>
        /// <param name="stream">The file stream.</param>
        /// <returns>The file stream.</returns>
        public static T ClearHandleExposedFlag<T>(this T stream)
            where T : FileStream
        {
            if (FileHandleExposedFieldInfo != null)
            {
                FileHandleExposedFieldInfo.SetValue(stream, false);
            }
            return stream;
        }

        /// <summary>
        /// Gets the <see cref="FileStream.SafeFileHandle"/> that represents the handle that the file stream encapsulates, and then clears the internal exposed handle flag on the file stream.
        /// </summary>
        /// <param name="stream">The file stream.</param>
        /// <returns>The <see cref="FileStream.SafeFileHandle"/>.</returns>
        public static Microsoft.Win32.SafeHandles.SafeFileHandle GetHandleSafely<T>(this T stream)
            where T : FileStream
        {
            Microsoft.Win32.SafeHandles.SafeFileHandle handle = stream.SafeFileHandle;
            stream.ClearHandleExposedFlag();
            return handle;
        }


        public static Stream Serialize<T>(this Stream stream, T value)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            serializer.WriteObject(stream, value);
            return stream;
        }

        public static T Deserialize<T>(this Stream stream)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            return (T)serializer.ReadObject(stream);
        }

        #endregion
    }
}
