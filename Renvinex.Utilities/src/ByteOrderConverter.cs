/*
 * Reads and writes 16-, 32- and 64-bit integers at an offset in a byte array through
 * BinaryPrimitives, using big-endian unless the caller names an order. The unsigned forms reuse
 * the signed ones through unchecked casts, which keep the bit pattern. Each ToBytes returns the
 * count of bytes it wrote, so a caller can advance its offset by it. The spans are bounds-checked,
 * so an offset too near the end of the buffer throws rather than reading or writing past it.
 */
using System;
using System.Buffers.Binary;

namespace Renvinex.Utilities
{
    /// <summary>
    /// Converts numbers to and from bytes in a given byte order. Without an order the network order
    /// (big-endian) is used, the order of the format signatures ("ANC1" = 0x414E4331).
    /// </summary>
    public static class ByteOrderConverter
    {
        /// <summary>
        /// Every overload called without a byteOrder argument uses this order.
        /// </summary>
        public const ByteOrder DefaultByteOrder = ByteOrder.BigEndian;

        public static short ToInt16(byte[] buffer, int offset, ByteOrder byteOrder = DefaultByteOrder)
        {
            var span = new ReadOnlySpan<byte>(buffer, offset, 2);
            // The bytes 0x01 0x02 read as 258 (0x0102) big-endian and as 513 (0x0201)
            // little-endian.
            return byteOrder == ByteOrder.BigEndian ? BinaryPrimitives.ReadInt16BigEndian(span) : BinaryPrimitives.ReadInt16LittleEndian(span);
        }

        public static ushort ToUInt16(byte[] buffer, int offset, ByteOrder byteOrder = DefaultByteOrder)
        {
            // unchecked keeps the bits, so 0xFF 0xFF reads as the short -1 and comes back as the
            // ushort 65535.
            return unchecked((ushort)ToInt16(buffer, offset, byteOrder));
        }

        /// <summary>
        /// Only this reader gives offset a default of 0.
        /// </summary>
        public static int ToInt32(byte[] buffer, int offset = 0, ByteOrder byteOrder = DefaultByteOrder)
        {
            var span = new ReadOnlySpan<byte>(buffer, offset, 4);
            return byteOrder == ByteOrder.BigEndian ? BinaryPrimitives.ReadInt32BigEndian(span) : BinaryPrimitives.ReadInt32LittleEndian(span);
        }

        public static uint ToUInt32(byte[] buffer, int offset, ByteOrder byteOrder = DefaultByteOrder)
        {
            return unchecked((uint)ToInt32(buffer, offset, byteOrder));
        }

        public static long ToInt64(byte[] buffer, int offset, ByteOrder byteOrder = DefaultByteOrder)
        {
            var span = new ReadOnlySpan<byte>(buffer, offset, 8);
            return byteOrder == ByteOrder.BigEndian ? BinaryPrimitives.ReadInt64BigEndian(span) : BinaryPrimitives.ReadInt64LittleEndian(span);
        }

        public static ulong ToUInt64(byte[] buffer, int offset, ByteOrder byteOrder = DefaultByteOrder)
        {
            return unchecked((ulong)ToInt64(buffer, offset, byteOrder));
        }

        /// <summary>
        /// These six overloads take no order argument and always write big-endian.
        /// </summary>
        public static int ToBytes(short value, byte[] buffer, int offset) => ToBytes(value, DefaultByteOrder, buffer, offset);
        public static int ToBytes(ushort value, byte[] buffer, int offset) => ToBytes(value, DefaultByteOrder, buffer, offset);
        public static int ToBytes(int value, byte[] buffer, int offset) => ToBytes(value, DefaultByteOrder, buffer, offset);
        public static int ToBytes(uint value, byte[] buffer, int offset) => ToBytes(value, DefaultByteOrder, buffer, offset);
        /// <summary>
        /// Because it is declared with this, it can also be called as value.ToBytes(buffer, offset)
        /// on a long.
        /// </summary>
        public static int ToBytes(this long value, byte[] buffer, int offset) => ToBytes(value, DefaultByteOrder, buffer, offset);
        public static int ToBytes(ulong value, byte[] buffer, int offset) => ToBytes(value, DefaultByteOrder, buffer, offset);

        public static int ToBytes(short value, ByteOrder byteOrder, byte[] buffer, int offset)
        {
            var span = new Span<byte>(buffer, offset, 2);
            if (byteOrder == ByteOrder.BigEndian) BinaryPrimitives.WriteInt16BigEndian(span, value); else BinaryPrimitives.WriteInt16LittleEndian(span, value);
            // The 2 is the count of bytes written, for the caller to add to its offset.
            return 2;
        }

        /// <summary>
        /// The ushort is written as the short with the same bits, so 65535 becomes 0xFF 0xFF.
        /// </summary>
        public static int ToBytes(ushort value, ByteOrder byteOrder, byte[] buffer, int offset) => ToBytes(unchecked((short)value), byteOrder, buffer, offset);

        public static int ToBytes(int value, ByteOrder byteOrder, byte[] buffer, int offset)
        {
            var span = new Span<byte>(buffer, offset, 4);
            if (byteOrder == ByteOrder.BigEndian) BinaryPrimitives.WriteInt32BigEndian(span, value); else BinaryPrimitives.WriteInt32LittleEndian(span, value);
            return 4;
        }

        public static int ToBytes(uint value, ByteOrder byteOrder, byte[] buffer, int offset) => ToBytes(unchecked((int)value), byteOrder, buffer, offset);

        public static int ToBytes(long value, ByteOrder byteOrder, byte[] buffer, int offset)
        {
            var span = new Span<byte>(buffer, offset, 8);
            if (byteOrder == ByteOrder.BigEndian) BinaryPrimitives.WriteInt64BigEndian(span, value); else BinaryPrimitives.WriteInt64LittleEndian(span, value);
            return 8;
        }

        public static int ToBytes(ulong value, ByteOrder byteOrder, byte[] buffer, int offset) => ToBytes(unchecked((long)value), byteOrder, buffer, offset);

        /// <summary>
        /// Returns a new 4-byte array: 1 gives 00 00 00 01 big-endian and 01 00 00 00
        /// little-endian.
        /// </summary>
        public static byte[] GetBytes(int value, ByteOrder byteOrder = DefaultByteOrder)
        {
            var buffer = new byte[4];
            ToBytes(value, byteOrder, buffer, 0);
            return buffer;
        }

        public static byte[] GetBytes(uint value, ByteOrder byteOrder = DefaultByteOrder)
        {
            var buffer = new byte[4];
            ToBytes(value, byteOrder, buffer, 0);
            return buffer;
        }

        /// <summary>
        /// Reverses the four bytes whatever the default order, so 0x11223344 becomes 0x44332211.
        /// </summary>
        public static uint Swap(uint value) => BinaryPrimitives.ReverseEndianness(value);
    }
}
