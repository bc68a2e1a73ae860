using System.Runtime.InteropServices;
using AdvancedDLSupport;

namespace Renvinex.Utilities.Compression.LZ4
{
    public static class Lz4Native
    {
        internal interface ILz4NativeMethods
        {
            /// <summary>
            /// Compress the <paramref name="src" /> block into the <paramref name="dst" />. <paramref name="src" /> should not be
            /// modified until the operation is complete.
            /// </summary>
            /// <param name="src">The source to compress.</param>
            /// <param name="dst">The pointer to put the compressed block to.</param>
            /// <param name="srcSize">The size of the source.</param>
            /// <param name="dstCapacity">The capacity of the output array.</param>
            /// <returns>The size of the output array, or zero if the compression was unsuccessful.</returns>
            unsafe int LZ4_compress_default(
                byte* src,
                byte* dst,
                int srcSize,
                int dstCapacity);

            /// <summary>
            /// Compress the <paramref name="src" /> block into the <paramref name="dst" />. <paramref name="src" /> should not be
            /// modified until the operation is complete.
            /// </summary>
            /// <param name="src">The source to compress.</param>
            /// <param name="dst">The pointer to put the compressed block to.</param>
            /// <param name="srcSize">The size of the source.</param>
            /// <param name="dstCapacity">The capacity of the output array.</param>
            /// <param name="compressionLevel">The level of compression, between <see cref="LZ4HC_CLEVEL_MIN"/> and <see cref="LZ4HC_CLEVEL_MAX"/>.</param>
            /// <returns>The size of the output array, or zero if the compression was unsuccessful.</returns>
            unsafe int LZ4_compress_HC(
                byte* src,
                byte* dst,
                int srcSize,
                int dstCapacity,
                int compressionLevel);

            /// <summary>
            /// Decompress the <paramref name="src" /> block into the <paramref name="dst" />.
            /// </summary>
            /// <param name="src">The compressed array to decompress.</param>
            /// <param name="dst">The pointer to put the decompressed block to.</param>
            /// <param name="compressedSize">The size of the output array.</param>
            /// <param name="dstCapacity">The capacity of the output array.</param>
            /// <returns>The size of the output array. Negative value indicates an error.</returns>
            unsafe int LZ4_decompress_safe(
                byte* src,
                byte* dst,
                int compressedSize,
                int dstCapacity);
        }

        private const int LZ4HC_CLEVEL_MIN = 3;
        private const int LZ4HC_CLEVEL_DEFAULT = 9;
        private const int LZ4HC_CLEVEL_OPT_MIN = 10;
        private const int LZ4HC_CLEVEL_MAX = 12;

        private static readonly ILz4NativeMethods _nativeMethods = LoadNativeMethods();

        private static ILz4NativeMethods LoadNativeMethods()
        {
            var library = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "Native.dll"
                : "liblz4.so.1";
            var nativeLibraryBuilder = new NativeLibraryBuilder();
            return nativeLibraryBuilder.ActivateInterface<ILz4NativeMethods>(library);
        }

        public static unsafe int Compress(byte[] source, int srcOffset, int count, byte[] dest, int dstOffset, bool highCompression)
        {
            fixed (byte* srcPtr = &source[srcOffset], destPtr = &dest[dstOffset])
            {
                if (highCompression)
                {
                    return _nativeMethods.LZ4_compress_HC(srcPtr, destPtr, count, dest.Length - dstOffset, LZ4HC_CLEVEL_DEFAULT);
                }

                return _nativeMethods.LZ4_compress_default(srcPtr, destPtr, count, dest.Length - dstOffset);
            }
        }

        public static unsafe int Decompress(byte[] source, int srcOffset, int srcCount, byte[] dest, int dstOffset, int dstCount)
        {
            fixed (byte* srcPtr = &source[srcOffset], destPtr = &dest[dstOffset])
            {
                return _nativeMethods.LZ4_decompress_safe(srcPtr, destPtr, srcCount, dstCount);
            }
        }
    }
}
