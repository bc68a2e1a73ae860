/*
 * Passes reads and writes through to an inner stream while feeding the bytes handled by Read and
 * Write into a supplied HashAlgorithm, so the digest comes without a second pass over the data.
 * FinalizeHash completes the digest, and the Hash getter, Close and Dispose all call it. Seeking
 * is refused so the hashed bytes stay in stream order.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Cryptography
{
    public class HashStream : WrapperStream
    {
        private static readonly byte[] emptyBuffer = new byte[0];

        private readonly HashAlgorithm hashAlgorithm;
        /// <summary>
        /// Null until FinalizeHash completes the digest; after that it holds the result.
        /// </summary>
        private byte[] hash;

        /// <summary>
        /// Dispose also disposes hashAlgorithm, so the stream takes ownership of it.
        /// </summary>
        public HashStream(HashAlgorithm hashAlgorithm, Stream innerStream, bool leaveInnerStreamOpen = false) : base(innerStream, leaveInnerStreamOpen)
        {
            this.hashAlgorithm = hashAlgorithm;
        }

        public byte[] Hash
        {
            get
            {
                FinalizeHash();
                return this.hash;
            }
        }

        public override bool CanSeek => false;

        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            FinalizeHash();
            this.hashAlgorithm?.Dispose();
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = base.Read(buffer, offset, count);
            // Only the bytes actually read are hashed; at end of stream nothing is added.
            if (bytesRead > 0)
            {
                this.hashAlgorithm.TransformBlock(buffer, offset, bytesRead, null, 0);
            }

            return bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            this.hashAlgorithm.TransformBlock(buffer, offset, count, null, 0);
        }

        public override void Close()
        {
            FinalizeHash();
            base.Close();
        }

        public void FinalizeHash()
        {
            // The null check lets Hash, Close and Dispose each call this, and only the first call
            // completes the digest.
            if(this.hash == null)
            {
                this.hashAlgorithm.TransformFinalBlock(emptyBuffer, 0, 0);
                this.hash = this.hashAlgorithm.Hash;
            }
        }
    }
}
