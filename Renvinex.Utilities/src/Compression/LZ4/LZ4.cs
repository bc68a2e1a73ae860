using System.IO;

namespace Renvinex.Utilities.Compression.LZ4
{
    /// <summary>
    /// LZ4 block compression through the native library (<see cref="Lz4Native"/>).
    /// </summary>
    public static class LZ4
    {
        /// <summary>The most bytes that compressing inputSize bytes can give (LZ4_COMPRESSBOUND).</summary>
        public static int CalculateMaxCompressedSize(int inputSize)
        {
            return inputSize + (inputSize / 255) + 16;
        }

        /// <summary>Compresses count bytes into dest and returns the compressed size (0 when it does not fit).</summary>
        public static int Compress(byte[] source, int srcOffset, int count, byte[] dest, int dstOffset, bool highCompression)
        {
            if (count == 0)
            {
                return 0;
            }
            return Lz4Native.Compress(source, srcOffset, count, dest, dstOffset, highCompression);
        }

        /// <summary>Decompresses srcCount bytes into exactly dstCount bytes of dest.</summary>
        /// <exception cref="InvalidDataException">The data is corrupt or does not give dstCount bytes.</exception>
        public static int Decompress(byte[] source, int srcOffset, int srcCount, byte[] dest, int dstOffset, int dstCount)
        {
            if (dstCount == 0 && srcCount <= 1)
            {
                return 0;
            }
            int result = Lz4Native.Decompress(source, srcOffset, srcCount, dest, dstOffset, dstCount);
            if (result != dstCount)
            {
                throw new InvalidDataException($"LZ4 data is corrupt ({result} of {dstCount} bytes decompressed)");
            }
            return result;
        }
    }
}
