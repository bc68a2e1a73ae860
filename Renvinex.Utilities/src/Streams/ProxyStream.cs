using System;
using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>A wrapper whose reads go through <see cref="OnRead"/> (the inner stream, buffer, offset, count) where it is set.</summary>
    public class ProxyStream : WrapperStream
    {
        public ProxyStream(Stream innerStream, bool leaveInnerStreamOpen)
            : base(innerStream, leaveInnerStreamOpen)
        {
        }

        public Func<Stream, byte[], int, int, int> OnRead { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return OnRead == null ? base.Read(buffer, offset, count) : OnRead(VerifyStreamIsOpen(), buffer, offset, count);
        }
    }
}
