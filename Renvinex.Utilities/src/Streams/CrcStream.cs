using System.IO;
using Renvinex.Utilities.Cryptography;

namespace Renvinex.Utilities.Streams
{
    /// <summary>Counts the bytes read or written through it and keeps their CRC-32.</summary>
    public class CrcStream : ByteCounterStream
    {
        private readonly Crc32 crc = CryptoUtils.CreateCrc32();

        public CrcStream(Stream innerStream, bool leaveOpen)
            : base(innerStream, leaveOpen)
        {
        }

        /// <summary>The CRC-32 of the bytes so far; setting it continues from that value.</summary>
        public uint Crc
        {
            get => crc.Value;
            set => crc.Value = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = base.Read(buffer, offset, count);
            if (read > 0)
            {
                crc.Update(buffer, offset, read);
            }
            return read;
        }

        public override int ReadByte()
        {
            var one = new byte[1];
            return Read(one, 0, 1) == 1 ? one[0] : -1;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            crc.Update(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            Write(new[] { value }, 0, 1);
        }
    }
}
