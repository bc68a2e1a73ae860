/*
 * Splits a stream into a lazy sequence of (valid length, byte array) pairs, each array taken from
 * BufferManager's pool and left with the consumer once yielded. With a positive size, reads use
 * chunks of maxBufferSize, trimmed to what remains. Without one, the second overload starts at
 * 4096 bytes, doubles each request and merges the small reads into one array until maxBufferSize
 * has been read; after that, each pass is a single read of maxBufferSize. Both are iterators, so
 * nothing is read and no exception surfaces until the sequence is enumerated.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Renvinex.Utilities.GCUtils;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.MalwareScan
{
    static class StreamExtensions
    {
        public static IEnumerable<Tuple<int, byte[]>> CopyToByteArrays(this Stream stream, int maxBufferSize, long size)
        {
            // A size of zero or less falls through to the overload that does not need one.
            if (size <= 0)
            {
                foreach (var slice in CopyToByteArrays(stream, maxBufferSize))
                {
                    yield return slice;
                }
                yield break;
            }

            int totalBytesRead = 0;
            int bytesRead;
            do
            {
                // With size 10000 and maxBufferSize 4096, the requests are 4096, 4096, then 10000
                // - 8192 = 1808. Once totalBytesRead reaches size the request is 0, so the read
                // returns nothing and the loop ends.
                int bufferLength = size <= maxBufferSize ? (int)size : (totalBytesRead + maxBufferSize <= size ? maxBufferSize : (int)(size - totalBytesRead));
                var readBuffer = BufferManager.TakeBuffer(bufferLength);
                try
                {
                    bytesRead = stream.Read(readBuffer, 0, readBuffer.Length);
                }
                catch
                {
                    // A failed read still gives the pooled buffer back before the exception is
                    // rethrown.
                    BufferManager.ReturnBuffer(readBuffer);
                    throw;
                }

                if (bytesRead > 0)
                {
                    totalBytesRead += bytesRead;
                    // The buffer is not returned to the pool here; the consumer receives it and
                    // should use only its first bytesRead bytes.
                    yield return new Tuple<int, byte[]>(bytesRead, readBuffer);
                }
                else
                {
                    BufferManager.ReturnBuffer(readBuffer);
                }
            } while (bytesRead > 0);
        }
        public static IEnumerable<Tuple<int, byte[]>> CopyToByteArrays(this Stream stream, int maxBufferSize)
        {
            List<byte[]> readBuffers = new List<byte[]>();
            List<int> readLengths = new List<int>();
            int bufferLength = 4096;
            int totalBytesRead = 0;
            int lastBytesRead = 0;
            int bytesRead;
            do
            {
                readBuffers.Clear();
                readLengths.Clear();

                int bytesReadSum = 0; ;
                do
                {
                    var readBuffer = BufferManager.TakeBuffer(bufferLength);
                    try
                    {
                        bytesRead = stream.Read(readBuffer, 0, readBuffer.Length);
                    }
                    catch
                    {
                        BufferManager.ReturnBuffer(readBuffer);
                        throw;
                    }
                    if (bytesRead > 0)
                    {
                        lastBytesRead = bytesRead;
                        bytesReadSum += bytesRead;
                        totalBytesRead += bytesRead;
                        readBuffers.Add(readBuffer);
                        readLengths.Add(bytesRead);

                        if (totalBytesRead >= maxBufferSize)
                        {
                            bufferLength = maxBufferSize;
                        }
                        else // accomodate every last kB when reading last block
                        {
                            // Doubles the last buffer length while keeping the running total
                            // within maxBufferSize. With 65536, and each read filling its buffer,
                            // the requests run 4096, 8192, 16384, 32768, then 65536 - 61440 =
                            // 4096, filling the first block exactly.
                            bufferLength = totalBytesRead + Math.Min(readBuffer.Length * 2, maxBufferSize) <= maxBufferSize ? Math.Min(readBuffer.Length * 2, maxBufferSize) : maxBufferSize - totalBytesRead;
                        }
                    }
                    else
                    {
                        BufferManager.ReturnBuffer(readBuffer);
                    }
                } while (bytesRead > 0 && totalBytesRead + bufferLength <= maxBufferSize);

                // A pass whose first read returned nothing means the stream is exhausted, so
                // nothing is yielded.
                if (bytesReadSum == 0)
                {
                    break;
                }
                else if (readBuffers.Count == 1) // you never know
                {
                    yield return new Tuple<int, byte[]>(bytesReadSum, readBuffers.First());
                    if (bytesRead <= 0) break;
                }
                else
                {
                    // Several reads are merged into one pooled array requested at bytesReadSum,
                    // and each part goes back to the pool once it has been copied.
                    var combinedReadBuffer = BufferManager.TakeBuffer(bytesReadSum);
                    int combinedBufferIndex = 0;
                    foreach (byte[] readBuffer in readBuffers)
                    {
                        var length = readLengths[readBuffers.IndexOf(readBuffer)];
                        Buffer.BlockCopy(readBuffer, 0, combinedReadBuffer, combinedBufferIndex, length);
                        combinedBufferIndex += length;
                        BufferManager.ReturnBuffer(readBuffer);
                    }
                    yield return new Tuple<int, byte[]>(bytesReadSum, combinedReadBuffer);
                }

                // otherwise successfully copied stream to byte[] buffer
            } while (bytesRead > 0);
        }
    }
}
