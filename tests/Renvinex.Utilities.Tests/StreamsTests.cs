/*
 * These tests cover the stream helpers. They include copying with a length limit or a progress
 * callback, a file stream that keeps its logical length through pre-allocation and truncation, and
 * an asynchronous writer that idles past its write timeout. Reading length-prefixed and
 * zero-terminated segment series, applying a block-based patch and rejecting data that is not a
 * patch are also covered. Most tests build their input in a MemoryStream or a temporary file and
 * compare the bytes that come out.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Patching;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class StreamsTests
    {
        [Fact]
        public void CopyToLengthCopiesNoMoreThanTheLength()
        {
            var input = new MemoryStream(Encoding.ASCII.GetBytes("0123456789"));
            var output = new MemoryStream();

            // The limit is 4, so only "0123" is copied and input is left at position 4.
            input.CopyTo(output, 4L);
            Assert.Equal("0123", Encoding.ASCII.GetString(output.ToArray()));
            // long.MaxValue is more than what is left, so the copy stops at the end of input. It
            // appends the remaining "456789" to the earlier "0123".
            input.CopyTo(output, long.MaxValue);
            Assert.Equal("0123456789", Encoding.ASCII.GetString(output.ToArray()));
        }

        [Fact]
        public void UncachedFileKeepsItsLogicalLengthAndReadsBack()
        {
            string file = Path.Combine(Path.GetTempPath(), "h-uncached-" + Guid.NewGuid().ToString("N"));
            // 5000 is not a multiple of 4096. The file on disk must still hold exactly the bytes
            // written, with nothing added.
            byte[] data = new byte[5000];
            // A fixed seed of 7 makes the data the same on every run.
            new Random(7).NextBytes(data);
            try
            {
                using (var stream = new UncachedFileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileOptions.None))
                {
                    stream.Write(data, 0, data.Length);
                }

                Assert.Equal(data, File.ReadAllBytes(file));
                using (var stream = new UncachedFileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None))
                {
                    var read = new byte[data.Length];
                    // ReadGreedy returns how many bytes it read. Expecting the full 5000 shows it
                    // keeps reading until the buffer is full, not just one read's worth.
                    Assert.Equal(data.Length, stream.ReadGreedy(read, 0, read.Length));
                    Assert.Equal(data, read);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// A MemoryStream that reports a write timeout. The setter ignores assignments, so
        /// WriteTimeout always reads 50 ms.
        /// </summary>
        private class TimedMemoryStream : MemoryStream
        {
            public override bool CanTimeout => true;
            public override int WriteTimeout { get => 50; set { } }
        }

        [Fact]
        public void AsyncWriterLeftIdlePastItsTimeoutTakesFurtherWrites()
        {
            var inner = new TimedMemoryStream();
            var stream = new AsyncWriteStream(inner);
            stream.Write(Encoding.ASCII.GetBytes("abc"), 0, 3);
            // The sender pauses longer than the network write timeout between two files.
            Thread.Sleep(500);
            stream.Write(Encoding.ASCII.GetBytes("def"), 0, 3);
            // inner is checked only after Close, so both writes must have reached it by then.
            stream.Close();
            Assert.Equal("abcdef", Encoding.ASCII.GetString(inner.ToArray()));
            // Position counts the 6 bytes written through the wrapper. It is not read from inner.
            Assert.Equal(6, stream.Position);
        }

        [Fact]
        public void MemoryCopiedIntoAResumedFileLandsAfterTheKeptData()
        {
            // The snapshot upload resumes a file at its current length and copies the rest into it.
            string file = Path.Combine(Path.GetTempPath(), "h-resume-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, "0123456789ABCDEFGHIJ");
            // The MemoryStream is built from the byte array with index 0, count 10, writable false
            // and publiclyVisible true.
            var input = new MemoryStream(Encoding.ASCII.GetBytes("klmnopqrst"), 0, 10, false, true);
            try
            {
                // 20 is the current length of the file, "0123456789ABCDEFGHIJ". The assertion
                // below shows the copied bytes are written after those 20 bytes.
                using (FileStream output = Storage.CreateFile(file, 20))
                {
                    // The limit is 10 bytes. The callback always returns true, so the copy runs to
                    // the end without being stopped.
                    input.CopyTo(output, 10, (copied, total) => true);
                }
                Assert.Equal("0123456789ABCDEFGHIJklmnopqrst", File.ReadAllText(file));
                // All 10 input bytes were read.
                Assert.Equal(10, input.Position);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void UncachedFileResumedBeforeItsEndHoldsOnlyTheWrittenData()
        {
            string file = Path.Combine(Path.GetTempPath(), "h-uncached-" + Guid.NewGuid().ToString("N"));
            byte[] data = new byte[7096];
            new Random(7).NextBytes(data);
            try
            {
                // Pre-allocated ahead of the writes, as the data file writer does; the rest is trimmed on close.
                using (var stream = new UncachedFileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileOptions.None))
                {
                    // The file is pre-allocated to 65536 bytes but only 5000 are written. The
                    // length check after the using block shows the unwritten tail is cut off on
                    // dispose.
                    stream.SetLength(65536);
                    stream.Write(data, 0, 5000);
                }
                Assert.Equal(5000, new FileInfo(file).Length);

                // A resumed transfer cuts the file to the resume point and writes on past the old end.
                using (var stream = new UncachedFileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, FileOptions.None))
                {
                    // Cutting to 4096 and writing 3000 bytes from data offset 4096 gives 4096 +
                    // 3000 = 7096 bytes. That equals all of data, because the first 4096 bytes on
                    // disk were already data's own.
                    stream.SetLength(4096);
                    stream.Seek(4096, SeekOrigin.Begin);
                    stream.Write(data, 4096, 3000);
                    // The length is checked after Position is moved back to 0. A position change
                    // does not shrink the length.
                    stream.Position = 0;
                    Assert.Equal(7096, stream.Length);
                }
                Assert.Equal(data, File.ReadAllBytes(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FileCopyStoppedByItsProgressLeavesNoTarget()
        {
            string folder = Path.Combine(Path.GetTempPath(), "h-copy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string source = Path.Combine(folder, "source.dat");
            // The source is 200000 zero bytes.
            File.WriteAllBytes(source, new byte[200000]);

            // The account move copies into a folder that does not exist yet.
            string target = Path.Combine(folder, "Temp", "Move", "copy.dat");
            long reported = 0;
            // The assignment stores each value of copied and the comparison returns true for any
            // non-negative count, so the copy is never stopped. The last value reported is the
            // full size.
            Storage.CopyFile(source, target, (copied, total) => (reported = copied) >= 0);
            Assert.Equal(200000, reported);
            Assert.Equal(200000, new FileInfo(target).Length);

            Assert.Throws<OperationCanceledException>(() =>
                Storage.CopyFile(source, Path.Combine(folder, "stopped.dat"), (copied, total) => copied == 0));
            // The cancelled copy must not leave a partial target file.
            Assert.False(File.Exists(Path.Combine(folder, "stopped.dat")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TaskFileReadTwiceGivesItsWholeContentEachTime()
        {
            // The task manager reads a task file, then the task's constructor reads it again.
            string path = Path.Combine(Path.GetTempPath(), "h-task-" + Guid.NewGuid().ToString("N") + ".Integrity");
            File.WriteAllText(path, "AccountGuid=a\r\nTaskID=b\r\n");
            using (var taskFile = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                // The second call below returns the whole text again. ContentsAsString therefore
                // reads from the start, wherever the first call left the position.
                Assert.Equal("AccountGuid=a\r\nTaskID=b\r\n", taskFile.ContentsAsString());
                // ToNameValueList splits the CRLF lines at '='. The key "TaskID" gives "b".
                Assert.Equal("b", taskFile.ContentsAsString().ToNameValueList()["TaskID"]);
            }
            File.Delete(path);
        }

        [Fact]
        public void SegmentsWrittenWithLengthsAreReadOneByOne()
        {
            // The move and mirror senders write each segment as a 64-bit length and its bytes.
            var data = new MemoryStream();
            // The middle text is empty, so one segment has a length prefix of 0 and no bytes.
            foreach (string text in new[] { "FileName=a.dat", "", "0123456789" })
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                // Each segment is written as a 64-bit byte count followed by the bytes.
                data.WriteInt64(bytes.Length);
                data.Write(bytes, 0, bytes.Length);
            }
            // The stream is rewound so the SegmentStream reads from the first length prefix.
            data.Position = 0;

            using (var segments = new SegmentStream(data, SegmentHeaderFormat.PositionAndLength))
            {
                Assert.True(segments.MoveToNextSegment());
                Assert.Equal("FileName=a.dat", segments.ContentsAsString());
                Assert.True(segments.MoveToNextSegment());
                // The empty segment is still a segment that can be moved to, with Length 0.
                Assert.Equal(0, segments.Length);
                Assert.True(segments.MoveToNextSegment());
                // A segment left half read is skipped by the next move.
                Assert.Equal((byte)'0', (byte)segments.ReadByte());
                // Only one byte of the last segment was read. The move skips its other 9 bytes,
                // finds no further segment and returns false.
                Assert.False(segments.MoveToNextSegment());
            }
        }

        [Fact]
        public void WrittenSegmentsPassThroughRawUpToTheEmptySegment()
        {
            var wire = new MemoryStream();
            // The two writes go through a writer SegmentStream. Disposing it finishes the series
            // before wire is read.
            using (var writer = new SegmentStream(wire, SegmentHeaderFormat.ZeroInt32, true))
            {
                writer.Write(Encoding.UTF8.GetBytes("first "), 0, 6);
                writer.Write(Encoding.UTF8.GetBytes("second"), 0, 6);
            }
            // series holds the writer's exact output, taken before the extra byte is appended.
            byte[] series = wire.ToArray();
            wire.WriteByte(0xFF); // whatever follows the series is not read
            wire.Position = 0;

            // PassthroughSegments returns the raw segment bytes. EndPassthroughOnEmptySegment
            // stops the copy at the empty segment.
            var reader = new SegmentStream(wire, SegmentHeaderFormat.ZeroInt32, true) { PassthroughSegments = true, EndPassthroughOnEmptySegment = true };
            var read = new MemoryStream();
            reader.CopyTo(read);
            Assert.Equal(series, read.ToArray());
            // wire.Length - 1 is where the extra 0xFF byte starts. The reader stopped at the end
            // of the series and did not read into what follows.
            Assert.Equal(wire.Length - 1, wire.Position);
        }

        [Fact]
        public void ResultingStreamAppliesADeltaBlockingPatchToTheOldData()
        {
            byte[] old = Encoding.ASCII.GetBytes("AAAABBBB");
            var patch = new MemoryStream();
            patch.WriteByte(1);           // format
            patch.WriteInt32(4);          // block size
            patch.WriteByte((byte)DeltaBlockingPatchState.Copying);
            // With block size 4, "AAAABBBB" is block 0 "AAAA" and block 1 "BBBB". The two values
            // after Copying pick the starting block and the block count, so (0, 1) gives "AAAA"
            // and (1, 1) gives "BBBB".
            patch.WriteInt32(0);
            patch.WriteInt32(1);
            patch.WriteByte((byte)DeltaBlockingPatchState.Inserting);
            // 3 is the number of literal bytes that follow, "xyz". They go between the two copied
            // blocks.
            patch.WriteInt32(3);
            patch.Write(Encoding.ASCII.GetBytes("xyz"), 0, 3);
            patch.WriteByte((byte)DeltaBlockingPatchState.Copying);
            patch.WriteInt32(1);
            patch.WriteInt32(1);
            patch.WriteByte((byte)DeltaBlockingPatchState.AtEndOfStream);
            patch.Position = 0;

            using (BasePatchStream result = BasePatchStream.GetResultingStream(new MemoryStream(old), patch))
            {
                // GetResultingStream picks the patch stream type by reading the patch header.
                Assert.IsType<DeltaBlockingPatchStream>(result);
                Assert.Equal("AAAAxyzBBBB", new StreamReader(result).ReadToEnd());
            }
        }

        [Fact]
        public void DataThatIsNoPatchIsRejected()
        {
            var notAPatch = new MemoryStream(new byte[] { 7, 0, 0, 0, 0, 1, 2, 3 });
            // The signature check gets its own stream over a copy of the bytes. notAPatch is left
            // at position 0 for the GetResultingStream call below.
            Assert.False(BasePatchStream.VerifyPatchFileSignature(new MemoryStream(notAPatch.ToArray())));
            Assert.Throws<InvalidPatchFileException>(() => BasePatchStream.GetResultingStream(new MemoryStream(), notAPatch));
        }
    }
}
