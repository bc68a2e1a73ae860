/*
 * Round-trips data through the library's compression streams and checks the formats' error
 * handling. SampleData gives seeded input that is half compressible text and half random bytes,
 * and ReadAll drains any stream. The Gen1 chunked tests cover the LZ4 and zlib flags, a flush
 * midway through, an explicit error chunk and a corrupted LZ4 payload. The Gen3 tests write with a
 * 32-byte key and an index stream, then check the header, the index end offset, a flipped byte and
 * a wrong key. Decompress picks the decoder from the stream itself; the last test feeds it an LZMA
 * payload behind a marker.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class CompressionTests
    {
        /// <summary>
        /// The same seed always gives the same bytes. The first length/2 bytes repeat the 30-byte
        /// phrase, so for length 300000 bytes 0 to 149999 are text and the rest stay random. Odd
        /// lengths floor: 100003 gives 50001 text bytes.
        /// </summary>
        internal static byte[] SampleData(int length, int seed = 1)
        {
            // Half repetitive text (compresses), half random bytes (does not).
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            byte[] text = System.Text.Encoding.ASCII.GetBytes("backup storage platform chunk ");
            for (int i = 0; i < length / 2; i++)
            {
                // Cycles the phrase, e.g. index 31 takes phrase byte 1.
                data[i] = text[i % text.Length];
            }
            return data;
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var result = new MemoryStream())
            {
                // Copies to the end, so the stream's Length is never needed.
                stream.CopyTo(result);
                return result.ToArray();
            }
        }

        [Theory]
        [InlineData(CompressionFormat.Chunked | CompressionFormat.Lz4)]
        [InlineData(CompressionFormat.Chunked | CompressionFormat.Zlib)]
        public void Gen1ChunkedStreamRoundTrips(CompressionFormat format)
        {
            byte[] input = SampleData(300000);
            var compressed = new MemoryStream();
            // The writing stream must be disposed before compressed is read back. compressed
            // itself is still used after that.
            using (var output = compressed.Compress(true, format))
            {
                output.Write(input, 0, input.Length);
            }

            // Only the text half can shrink, so this shows compression took place at all.
            Assert.True(compressed.Length < input.Length);
            compressed.Position = 0;
            using (var decompressed = compressed.Decompress())
            {
                // No format is passed in; the decoder type is chosen from the stream's own header.
                Assert.IsType<ChunkedDecompressionStreamGen1>(decompressed);
                Assert.Equal(input, ReadAll(decompressed));
            }
        }

        [Fact]
        public void Gen1SingleThreadedStreamRoundTripsAfterAFlush()
        {
            byte[] input = SampleData(300000);
            var compressed = new MemoryStream();
            // Cast to the Gen1 type to reach ThreadCount, which the general Stream does not
            // expose.
            using (var output = (ChunkedCompressionStreamGen1)compressed.Compress(true, CompressionFormat.Chunked | CompressionFormat.Lz4))
            {
                output.ThreadCount = 1;
                output.Write(input, 0, 1000);
                // Flushes after 1000 bytes, then writes the rest. The round trip shows that a
                // flush boundary does not change the decoded data.
                output.Flush();
                output.Write(input, 1000, input.Length - 1000);
            }

            compressed.Position = 0;
            using (var decompressed = compressed.Decompress())
            {
                Assert.Equal(input, ReadAll(decompressed));
            }
        }

        [Fact]
        public void Gen1ErrorChunkIsReportedWhenRead()
        {
            var compressed = new MemoryStream();
            // Not disposed. The flush below pushes the data chunks into compressed before the
            // error chunk is appended to the same stream.
            var output = (ChunkedCompressionStreamGen1)compressed.Compress(true, CompressionFormat.Chunked | CompressionFormat.Lz4);
            output.ThreadCount = 1;
            byte[] input = SampleData(70000);
            output.Write(input, 0, input.Length);
            output.Flush();
            ChunkedCompressionStreamGen1.WriteErrorChunk(compressed);

            compressed.Position = 0;
            using (var decompressed = compressed.Decompress())
            {
                // Reading runs into the appended error chunk and throws ErrorChunkException, not a
                // data error.
                Assert.Throws<ErrorChunkException>(() => ReadAll(decompressed));
            }
        }

        [Fact]
        public void Gen1CorruptLz4ChunkIsReportedAsCorrupt()
        {
            byte[] input = SampleData(200000);
            var compressed = new MemoryStream();
            using (var output = compressed.Compress(true, CompressionFormat.Chunked | CompressionFormat.Lz4))
            {
                output.Write(input, 0, input.Length);
            }

            byte[] bytes = compressed.ToArray();
            // Signature (4), version 1 header (4), first chunk header (20): the LZ4 data follows.
            for (int i = 4 + 4 + 20; i < 4 + 4 + 20 + 64; i++)
            {
                // Overwrites 64 bytes at offsets 28 to 91 with 0xFF, inside the first chunk's
                // compressed payload. The read must then fail with InvalidDataException.
                bytes[i] = 0xFF;
            }
            using (var decompressed = new MemoryStream(bytes).Decompress())
            {
                Assert.Throws<InvalidDataException>(() => ReadAll(decompressed));
            }
        }

        [Fact]
        public void Gen3ChunkedStreamRoundTripsAndDetectsCorruptChunk()
        {
            byte[] key = new byte[32].FillWithRandomData();
            byte[] input = SampleData(200000);
            var compressed = new MemoryStream();
            var index = new MemoryStream();
            // Writes compressed output to compressed and chunk entries to index, using the key.
            using (var output = new ChunkedCompressionStreamGen3(compressed, key, index, true))
            {
                output.Write(input, 0, input.Length);
            }

            Assert.True(compressed.Length < input.Length);
            // The first four bytes are the ASCII marker ANC1.
            Assert.Equal("ANC1", System.Text.Encoding.ASCII.GetString(compressed.ToArray(), 0, 4));
            compressed.Position = 0;
            using (var decompressed = compressed.ChunkDecompress(true, key))
            {
                Assert.Equal(input, ReadAll(decompressed));
            }

            index.Position = 0;
            var chunkIndex = new ChunkIndex();
            chunkIndex.LoadFromStreamGen3(index);
            // The last index entry must end at the input length, 200000. An empty index gives 0
            // and fails.
            Assert.Equal(input.Length, chunkIndex.Count > 0 ? chunkIndex[chunkIndex.Count - 1].UncompressedOffsetEnd : 0);

            byte[] bytes = compressed.ToArray();
            // XOR with 0x55 always changes the byte 100 from the end. Reading then throws a
            // CryptographicException whose message contains corrupt.
            bytes[bytes.Length - 100] ^= 0x55;
            using (var decompressed = new MemoryStream(bytes).ChunkDecompress(false, key))
            {
                var error = Assert.Throws<CryptographicException>(() => ReadAll(decompressed));
                Assert.Contains("corrupt", error.Message);
            }
        }

        [Fact]
        public void Gen3StreamDoesNotOpenWithAnotherKey()
        {
            var compressed = new MemoryStream();
            using (var output = new ChunkedCompressionStreamGen3(compressed, new byte[32].FillWithRandomData(), null, true))
            {
                output.Write(new byte[1000], 0, 1000);
            }

            compressed.Position = 0;
            // The mismatch shows up already when opening with a new random key, before any read.
            Assert.Throws<InvalidDataException>(() => compressed.ChunkDecompress(true, new byte[32].FillWithRandomData()));
        }

        /// <summary>
        /// Without the Chunked flag, the plain LZ4 and zlib streams must also round-trip through
        /// Decompress.
        /// </summary>
        [Theory]
        [InlineData(CompressionFormat.Lz4)]
        [InlineData(CompressionFormat.Zlib)]
        public void PlainStreamRoundTrips(CompressionFormat format)
        {
            byte[] input = SampleData(150000);
            var compressed = new MemoryStream();
            using (var output = compressed.Compress(true, format))
            {
                output.Write(input, 0, input.Length);
            }

            compressed.Position = 0;
            using (var decompressed = compressed.Decompress())
            {
                Assert.Equal(input, ReadAll(decompressed));
            }
        }

        // 3087 bytes of text in the .lzma layout (properties, dictionary size, unknown size and
        // an end marker), as the xz tools write it.
        private const string LzmaSample =
            "XQAAgAD//////////wAxmgsRnxf+QSzxqeHYLj3xbfOGNrBWRrA/oaf9BzkwgPw4QBMsoR6+FPiCObkizmkPL5vcYa3tX3Oli7MO" +
            "uPUaHcFULxJp2hDWrBufa7EkQFTuBwC6FJ3lL8SW4rSICT/VVZ6ksUXUzJmHJJq5dXJXktlDlDA9ABgzepfrMj5IumCcSJKlDgZm" +
            "olN1MiZwAkNBo24rSrtD5LSLGO1cbdu5zqsY5BhJx2TO3nQ6dqqC/Grp4xWTkQsNTep+VbTs8rEAivq7BVrgm4T+5R2cxFSGcaQq" +
            "QXSt7k7kW5CQ27ca9/PhuggztZyuqszJJ25FFohsqhg/Is6vamkQTqafl4G/X6rX9841M6tmwS/LTEj6dCOtkXF3hJjookAUust3" +
            "gak9aXSJAqT4nsovD9IcYrk2yf5Cgi+atkzcfmzSQJVPFwY85oR5wFTQWb5VuNkzRx9tO/gV3dLGCKnHMEnDfLm67VYHzLdG8TTa" +
            "Q8WWGIClxB9Mk9AjZ3pD5WQ4p1DQaNi335Nqa7n/pxflSgS30bYCWlLDskJSsjZXTg4HQjT4LrnQqPwnHqGF8FNlfa9Rg/rp/+hQ" +
            "TwQ=";

        [Fact]
        public void LzmaStreamDecodes()
        {
            var input = new MemoryStream();
            // This marker goes first, so Decompress selects the LZMA decoder for the bytes that
            // follow.
            input.Write(new byte[] { 0x41, 0x4E, 0x37, 0x31 }, 0, 4); // "AN71"
            byte[] lzma = Convert.FromBase64String(LzmaSample);
            input.Write(lzma, 0, lzma.Length);
            input.Position = 0;

            using (var decompressed = input.Decompress())
            {
                byte[] output = ReadAll(decompressed);
                // Checks both the length stated for the sample and a SHA-256 of the output, so any
                // decoding slip fails.
                Assert.Equal(3087, output.Length);
                Assert.Equal("86aa7e3da618426dda20010789b311c4f1906978cf05ca9ef9ff8746096b14e4",
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(output)).ToLowerInvariant());
            }
        }
    }
}
