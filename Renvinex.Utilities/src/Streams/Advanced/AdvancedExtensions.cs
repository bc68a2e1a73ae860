/*
 * Extension methods that read and write fixed-size integers, GUIDs and length-prefixed UTF-8
 * strings on a Stream. Each call goes through a caller-supplied byte array, and ByteOrderConverter
 * turns values into bytes and back. Most methods come in three forms: one using
 * ByteOrderConverter's overload that takes no ByteOrder, one taking an explicit ByteOrder that
 * allocates its own array, and one taking both. A value must be read back with the same byte-order
 * form that wrote it. Write methods return the stream typed as its own type, so calls can be
 * chained.
 */
using System;
using System.IO;
using System.Text;

namespace Renvinex.Utilities.Streams.Advanced
{
    public static class AdvancedExtensions
    {
        /// <summary>
        /// Reads one byte into buffer[0], so the buffer needs at least one element; that element is
        /// overwritten.
        /// </summary>
        public static byte ReadUInt8(this Stream stream, byte[] buffer)
        {
            Extensions.ReadBuffer(stream, buffer, 0, 1);
            return buffer[0];
        }

        /// <summary>
        /// Reads 16 bytes and treats the first three GUID fields as big-endian. For example, bytes
        /// 00 11 22 33 become the first field 0x00112233. The (short) casts keep the 16 raw bits of
        /// values above 0x7FFF, so 0xFFEE becomes -18 and the Guid stores the same bits. The
        /// scratch buffer needs at least 16 elements.
        /// </summary>
        public static Guid ReadGuid(this Stream stream, byte[] scratchBuffer)
        {
            Extensions.ReadBuffer(stream, scratchBuffer, 0, 16);
            var b = scratchBuffer;
            return new Guid(
                (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3],
                (short)((b[4] << 8) | b[5]),
                (short)((b[6] << 8) | b[7]),
                b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
        }

        public static T WriteGuid<T>(this T stream, Guid value, byte[] scratchBuffer) where T : Stream
        {
            // Guid.ToByteArray puts the first three fields in little-endian order, so the swaps
            // below reverse bytes 0-3, 4-5 and 6-7. The last eight bytes are copied unchanged, so
            // ReadGuid reproduces the original value.
            byte[] guidBytes = value.ToByteArray();
            byte[] sb = scratchBuffer;
            // Write the first three fields big-endian, as ReadGuid expects
            sb[0] = guidBytes[3];
            sb[1] = guidBytes[2];
            sb[2] = guidBytes[1];
            sb[3] = guidBytes[0];
            sb[4] = guidBytes[5];
            sb[5] = guidBytes[4];
            sb[6] = guidBytes[7];
            sb[7] = guidBytes[6];
            sb[8] = guidBytes[8];
            sb[9] = guidBytes[9];
            sb[10] = guidBytes[10];
            sb[11] = guidBytes[11];
            sb[12] = guidBytes[12];
            sb[13] = guidBytes[13];
            sb[14] = guidBytes[14];
            sb[15] = guidBytes[15];
            // All 16 bytes are staged in the scratch buffer and written in a single call.
            stream.Write(scratchBuffer, 0, 16);
            return stream;
        }

        #region Read and Write for numeric types and strings

        /// <summary>
        /// This overload, and the other offset overloads, read into buffer[offset..] and decode
        /// with ByteOrderConverter's overload that takes no ByteOrder. The buffer must hold offset
        /// plus the value's size.
        /// </summary>
        public static short ReadInt16(this Stream stream, byte[] buffer, int offset = 0)
        {
            Extensions.ReadBuffer(stream, buffer, offset, 2);
            return ByteOrderConverter.ToInt16(buffer, offset);
        }

        /// <summary>
        /// Allocates a new 2-byte array on each call. Pass a buffer to the overload below to reuse
        /// one instead.
        /// </summary>
        public static short ReadInt16(this Stream stream, ByteOrder byteOrder)
        {
            return stream.ReadInt16(byteOrder, new byte[2]);
        }

        /// <summary>
        /// Extensions.ReadBuffer's return value is passed straight to the converter as the array to
        /// decode from offset 0.
        /// </summary>
        public static short ReadInt16(this Stream stream, ByteOrder byteOrder, byte[] buffer)
        {
            return ByteOrderConverter.ToInt16(Extensions.ReadBuffer(stream, buffer, 0, 2), 0, byteOrder);
        }

        public static ushort ReadUInt16(this Stream stream, byte[] buffer, int offset = 0)
        {
            Extensions.ReadBuffer(stream, buffer, offset, 2);
            return ByteOrderConverter.ToUInt16(buffer, offset);
        }

        public static ushort ReadUInt16(this Stream stream, ByteOrder byteOrder)
        {
            return stream.ReadUInt16(byteOrder, new byte[2]);
        }

        public static ushort ReadUInt16(this Stream stream, ByteOrder byteOrder, byte[] buffer)
        {
            return ByteOrderConverter.ToUInt16(Extensions.ReadBuffer(stream, buffer, 0, 2), 0, byteOrder);
        }

        public static int ReadInt32(this Stream stream, byte[] buffer, int offset = 0)
        {
            Extensions.ReadBuffer(stream, buffer, offset, 4);
            return ByteOrderConverter.ToInt32(buffer, offset);
        }

        public static int ReadInt32(this Stream stream, ByteOrder byteOrder)
        {
            return stream.ReadInt32(byteOrder, new byte[4]);
        }

        public static int ReadInt32(this Stream stream, ByteOrder byteOrder, byte[] buffer)
        {
            return ByteOrderConverter.ToInt32(Extensions.ReadBuffer(stream, buffer, 0, 4), 0, byteOrder);
        }

        public static uint ReadUInt32(this Stream stream, byte[] buffer, int offset = 0)
        {
            Extensions.ReadBuffer(stream, buffer, offset, 4);
            return ByteOrderConverter.ToUInt32(buffer, offset);
        }

        public static uint ReadUInt32(this Stream stream, ByteOrder byteOrder)
        {
            return stream.ReadUInt32(byteOrder, new byte[4]);
        }

        public static uint ReadUInt32(this Stream stream, ByteOrder byteOrder, byte[] buffer)
        {
            return ByteOrderConverter.ToUInt32(Extensions.ReadBuffer(stream, buffer, 0, 4), 0, byteOrder);
        }

        public static long ReadInt64(this Stream stream, byte[] buffer, int offset = 0)
        {
            Extensions.ReadBuffer(stream, buffer, offset, 8);
            return ByteOrderConverter.ToInt64(buffer, offset);
        }

        public static long ReadInt64(this Stream stream, ByteOrder byteOrder)
        {
            return stream.ReadInt64(byteOrder, new byte[8]);
        }

        public static long ReadInt64(this Stream stream, ByteOrder byteOrder, byte[] buffer)
        {
            return ByteOrderConverter.ToInt64(Extensions.ReadBuffer(stream, buffer, 0, 8), 0, byteOrder);
        }

        public static ulong ReadUInt64(this Stream stream, byte[] buffer, int offset = 0)
        {
            Extensions.ReadBuffer(stream, buffer, offset, 8);
            return ByteOrderConverter.ToUInt64(buffer, offset);
        }

        public static ulong ReadUInt64(this Stream stream, ByteOrder byteOrder)
        {
            return stream.ReadUInt64(byteOrder, new byte[8]);
        }

        public static ulong ReadUInt64(this Stream stream, ByteOrder byteOrder, byte[] buffer)
        {
            return ByteOrderConverter.ToUInt64(Extensions.ReadBuffer(stream, buffer, 0, 8), 0, byteOrder);
        }

        /// <summary>
        /// Writes only scratchBuffer[0]; the rest of the buffer is left as it was.
        /// </summary>
        public static T WriteUInt8<T>(this T stream, byte value, byte[] scratchBuffer) where T : Stream
        {
            scratchBuffer[0] = value;
            stream.Write(scratchBuffer, 0, 1);
            return stream;
        }

        /// <summary>
        /// Encodes into scratchBuffer at scratchOffset and writes exactly 2 bytes from there. The
        /// other offset overloads follow the same pattern with sizes 4 and 8.
        /// </summary>
        public static T WriteInt16<T>(this T stream, short value, byte[] scratchBuffer, int scratchOffset = 0) where T : Stream
        {
            ByteOrderConverter.ToBytes(value, scratchBuffer, scratchOffset);
            stream.Write(scratchBuffer, scratchOffset, 2);
            return stream;
        }

        public static T WriteInt16<T>(this T stream, short value, ByteOrder byteOrder) where T : Stream
        {
            return stream.WriteInt16<T>(value, byteOrder, new byte[2]);
        }

        /// <summary>
        /// ToBytes returns the number of bytes it encoded, and that number is used as the write
        /// length. The sibling ByteOrder overloads do the same.
        /// </summary>
        public static T WriteInt16<T>(this T stream, short value, ByteOrder byteOrder, byte[] scratchBuffer) where T : Stream
        {
            stream.Write(scratchBuffer, 0, ByteOrderConverter.ToBytes(value, byteOrder, scratchBuffer, 0));
            return stream;
        }

        public static T WriteUInt16<T>(this T stream, ushort value, byte[] scratchBuffer, int scratchOffset = 0) where T : Stream
        {
            ByteOrderConverter.ToBytes(value, scratchBuffer, scratchOffset);
            stream.Write(scratchBuffer, scratchOffset, 2);
            return stream;
        }

        public static T WriteUInt16<T>(this T stream, ushort value, ByteOrder byteOrder) where T : Stream
        {
            return stream.WriteUInt16<T>(value, byteOrder, new byte[2]);
        }

        public static T WriteUInt16<T>(this T stream, ushort value, ByteOrder byteOrder, byte[] scratchBuffer) where T : Stream
        {
            stream.Write(scratchBuffer, 0, ByteOrderConverter.ToBytes(value, byteOrder, scratchBuffer, 0));
            return stream;
        }

        public static T WriteInt32<T>(this T stream, int value, byte[] scratchBuffer, int scratchOffset = 0) where T : Stream
        {
            ByteOrderConverter.ToBytes(value, scratchBuffer, scratchOffset);
            stream.Write(scratchBuffer, scratchOffset, 4);
            return stream;
        }

        public static T WriteInt32<T>(this T stream, int value, ByteOrder byteOrder) where T : Stream
        {
            return stream.WriteInt32<T>(value, byteOrder, new byte[4]);
        }

        public static T WriteInt32<T>(this T stream, int value, ByteOrder byteOrder, byte[] scratchBuffer) where T : Stream
        {
            stream.Write(scratchBuffer, 0, ByteOrderConverter.ToBytes(value, byteOrder, scratchBuffer, 0));
            return stream;
        }

        public static T WriteUInt32<T>(this T stream, uint value, byte[] scratchBuffer, int scratchOffset = 0) where T : Stream
        {
            ByteOrderConverter.ToBytes(value, scratchBuffer, scratchOffset);
            stream.Write(scratchBuffer, scratchOffset, 4);
            return stream;
        }

        public static T WriteUInt32<T>(this T stream, uint value, ByteOrder byteOrder) where T : Stream
        {
            return stream.WriteUInt32<T>(value, byteOrder, new byte[4]);
        }

        public static T WriteUInt32<T>(this T stream, uint value, ByteOrder byteOrder, byte[] scratchBuffer) where T : Stream
        {
            stream.Write(scratchBuffer, 0, ByteOrderConverter.ToBytes(value, byteOrder, scratchBuffer, 0));
            return stream;

        }

        public static T WriteInt64<T>(this T stream, long value, byte[] scratchBuffer, int scratchOffset = 0) where T : Stream
        {
            ByteOrderConverter.ToBytes(value, scratchBuffer, scratchOffset);
            stream.Write(scratchBuffer, scratchOffset, 8);
            return stream;
        }

        public static T WriteInt64<T>(this T stream, long value, ByteOrder byteOrder) where T : Stream
        {
            return stream.WriteInt64<T>(value, byteOrder, new byte[8]);
        }

        public static T WriteInt64<T>(this T stream, long value, ByteOrder byteOrder, byte[] scratchBuffer) where T : Stream
        {
            stream.Write(scratchBuffer, 0, ByteOrderConverter.ToBytes(value, byteOrder, scratchBuffer, 0));
            return stream;
        }

        public static T WriteUInt64<T>(this T stream, ulong value, byte[] scratchBuffer, int scratchOffset = 0) where T : Stream
        {
            ByteOrderConverter.ToBytes(value, scratchBuffer, scratchOffset);
            stream.Write(scratchBuffer, scratchOffset, 8);
            return stream;
        }

        public static T WriteUInt64<T>(this T stream, ulong value, ByteOrder byteOrder) where T : Stream
        {
            return stream.WriteUInt64<T>(value, byteOrder, new byte[8]);
        }

        public static T WriteUInt64<T>(this T stream, ulong value, ByteOrder byteOrder, byte[] scratchBuffer) where T : Stream
        {
            stream.Write(scratchBuffer, 0, ByteOrderConverter.ToBytes(value, byteOrder, scratchBuffer, 0));
            return stream;
        }

        #endregion

        #region String Functions

        /// <summary>
        /// Constructed without a byte-order mark. Both string methods use it, so the length prefix
        /// counts the same bytes on both sides.
        /// </summary>
        private static readonly Encoding utf8Encoding = new UTF8Encoding(false);

        /// <summary>
        /// The format is a 2-byte length written with ByteOrderConverter's default overload,
        /// followed by that many UTF-8 bytes. The length is a byte count, not a character count.
        /// </summary>
        public static string ReadShortString(this Stream stream, byte[] scratchBuffer)
        {
            // Reads the prefix into scratchBuffer[0..1].
            var length = ReadInt16(stream, scratchBuffer);
            // Reuses the same buffer from offset 0, overwriting the prefix bytes, which are no
            // longer needed. The buffer must hold at least length bytes.
            Extensions.ReadBuffer(stream, scratchBuffer, 0, length);
            return utf8Encoding.GetString(scratchBuffer, 0, length);
        }

        /// <summary>
        /// Builds the whole record in scratchBuffer and writes it with a single Write call. The
        /// buffer must have room for 2 plus the encoded byte count.
        /// </summary>
        public static void WriteShortString(this Stream stream, string text, byte[] scratchBuffer)
        {
            // Encodes starting at offset 2, leaving bytes 0-1 free for the prefix. GetBytes
            // returns the byte count, so "é" gives 2, not 1.
            int length = utf8Encoding.GetBytes(text, 0, text.Length, scratchBuffer, 2);
            // The prefix is filled in after encoding because the byte count is only known then.
            // For "abc", 3 goes into bytes 0-1 and the text into bytes 2-4.
            ByteOrderConverter.ToBytes((short)length, scratchBuffer, 0);  //Write the length into the buffer
            // Writes the prefix and the text together, 5 bytes in the "abc" case.
            stream.Write(scratchBuffer, 0, 2 + length);
        }
        #endregion

    }
}
