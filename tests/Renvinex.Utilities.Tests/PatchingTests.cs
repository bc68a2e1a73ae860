/*
 * Builds a binary patch with DeltaBlockingDiffCalculator, which writes into a keyed Gen3
 * compression stream. It then rebuilds the new data by decompressing the patch with the old data
 * set as ParentStream. The first test feeds old data fully before new data and checks that the
 * patch is small. The second feeds new data far ahead of most of the old data and checks that the
 * rebuild still matches.
 */
using System.IO;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Patching;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class PatchingTests
    {
        [Fact]
        public void PatchOfOldToNewAppliedToOldGivesNew()
        {
            // 600000 bytes. The change at 100000 falls in the text half and the one at 450000 in
            // the random half, and 5000 bytes are appended at the end.
            byte[] oldData = CompressionTests.SampleData(600000, seed: 7);
            byte[] newData = (byte[])oldData.Clone();
            // Change a few places and append some data
            for (int i = 100000; i < 100100; i++) newData[i] ^= 0x5A;
            for (int i = 450000; i < 450010; i++) newData[i] = 0;
            newData = CollectionsAppend(newData, CompressionTests.SampleData(5000, seed: 9));

            byte[] key = new byte[32].FillWithRandomData();
            var patch = new MemoryStream();
            var writer = new ChunkedCompressionStreamGen3(patch, key, null, true);
            // Built with the sizes 4096 and 65536, writing through writer.
            using (IDiffCalculator calculator = new DeltaBlockingDiffCalculator(writer, 4096, 65536))
            {
                // Old data is written and marked complete before any new data in this test.
                calculator.WriteOldData(oldData, 0, oldData.Length);
                calculator.SignalOldDataComplete();
                calculator.WriteNewData(newData, 0, newData.Length);
                calculator.SignalNewDataComplete();
            }

            // Unchanged blocks refer to the old data, so the patch is much smaller than the new data.
            Assert.True(patch.Length < newData.Length / 4, $"patch of {patch.Length} bytes");

            patch.Position = 0;
            using (var patched = patch.ChunkDecompress(true, key))
            using (var result = new MemoryStream())
            {
                // Set before CopyTo, because the patch refers to unchanged blocks of this old
                // data.
                patched.ParentStream = new MemoryStream(oldData);
                patched.CopyTo(result);
                Assert.Equal(newData, result.ToArray());
            }
        }

        [Fact]
        public void PatchIsMadeWhenNewDataRunsAheadOfOldDataByMoreThanABuffer()
        {
            // 1500000 bytes; only the first 4096-byte block of the new data differs.
            byte[] oldData = CompressionTests.SampleData(1500000, seed: 7);
            byte[] newData = (byte[])oldData.Clone();
            for (int i = 0; i < 4096; i++) newData[i] ^= 0x5A;

            byte[] key = new byte[32].FillWithRandomData();
            var patch = new MemoryStream();
            var writer = new ChunkedCompressionStreamGen3(patch, key, null, true);
            using (IDiffCalculator calculator = new DeltaBlockingDiffCalculator(writer, 4096, 65536))
            {
                // The first block of old data arrives, then all of the new data before the rest of the old data.
                calculator.WriteOldData(oldData, 0, 4096);
                // All new data arrives while only 4096 old bytes are in, far more than 65536
                // ahead.
                calculator.WriteNewData(newData, 0, newData.Length);
                calculator.WriteOldData(oldData, 4096, oldData.Length - 4096);
                calculator.SignalOldDataComplete();
                calculator.SignalNewDataComplete();
            }

            patch.Position = 0;
            using (var patched = patch.ChunkDecompress(true, key))
            using (var result = new MemoryStream())
            {
                patched.ParentStream = new MemoryStream(oldData);
                patched.CopyTo(result);
                // The same rebuild as above must give the new data exactly, whatever order the
                // data came in.
                Assert.Equal(newData, result.ToArray());
            }
        }

        /// <summary>
        /// Joins the two arrays, first then second, through the library's Append.
        /// </summary>
        private static byte[] CollectionsAppend(byte[] first, byte[] second)
        {
            return Renvinex.Utilities.Collections.Extensions.Append(first, second);
        }
    }
}
