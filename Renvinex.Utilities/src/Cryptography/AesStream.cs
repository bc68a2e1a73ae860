namespace Renvinex.Utilities.Cryptography
{
    using System;
    using System.IO;
    using System.Security;
    using System.Security.Cryptography;

    using Renvinex.Utilities.Streams;

    // ReSharper disable once CheckNamespace
    // ReSharper disable once InconsistentNaming
    public sealed class AesStream : WrapperStream
    {
        /// <summary>
        /// The inner stream holds a 16-byte IV at startingPosition, followed by PKCS7-padded
        /// ciphertext.
        /// </summary>
        private const int BLOCK_SIZE_IN_BITS = 128;
        private const int BLOCK_SIZE_IN_BYTES =  16;

        private readonly CipherMode cipherMode;
        private readonly byte[] key;
        private readonly long startingPosition;
        private readonly CryptoStreamMode streamMode;

        private CryptoStream cryptoStream;

        /// <summary>
        /// -1 means unknown, and Length throws until SetLength or CalcAndSetLength supplies a
        /// value.
        /// </summary>
        private long length = -1;
        /// <summary>
        /// Counts plaintext bytes from the start of the encrypted data, not inner-stream bytes.
        /// </summary>
        private long position;

        private SymmetricAlgorithm transform;

        public AesStream(byte[] key, CryptoStreamMode streamMode, CipherMode cipherMode, Stream innerStream, bool leaveInnerStreamOpen)
            : base(innerStream, leaveInnerStreamOpen)
        {
            try
            {
                // The key is kept only in protected form and unprotected on a clone just while it
                // is used. If the constructor throws, it closes the inner stream itself unless the
                // caller keeps ownership, because no object is left to dispose.
                this.key = key.ToAesKey(256).Protect();
            }
            catch (Exception)
            {
                if (!leaveInnerStreamOpen && innerStream != null)
                {
                    // ReSharper disable once AssignNullToNotNullAttribute
                    innerStream.Close();
                }
                throw;
            }
            this.streamMode = streamMode;
            this.cipherMode = cipherMode;

            if (this.InnerStream != null && this.InnerStream.CanSeek)
            {
                // Seeks and End offsets are measured from where the encrypted data begins.
                this.startingPosition = this.InnerStream.Position;
            }
        }

        /// <summary>
        /// forceIvRead makes even a Write-mode stream read the 16 bytes at the current position as
        /// IV instead of generating new ones.
        /// </summary>
        private void InitTransform(bool forceIvRead)
        {
            if (this.InnerStream == null)
            {
                return;
            }

            // Create Aes object and set blocksize and padding.
            this.transform = CryptoUtils.CreateAes(this.cipherMode);
            this.transform.BlockSize = BLOCK_SIZE_IN_BITS;
            this.transform.Padding = PaddingMode.PKCS7;

            // Read or Generate IV.
            byte[] iv = new byte[BLOCK_SIZE_IN_BYTES];

            if (forceIvRead || this.streamMode == CryptoStreamMode.Read)
            {
                this.InnerStream.ReadBuffer(iv, 0, BLOCK_SIZE_IN_BYTES);
            }
            else
            {
                iv.FillWithRandomData();
                this.InnerStream.Write(iv, 0, BLOCK_SIZE_IN_BYTES);
            }

            // Clone and decrypt key.
            byte[] decryptedKey = ((byte[])this.key.Clone()).Unprotect();

            // Create transform and clear the decrypted key.
            ICryptoTransform transformI;
            switch (this.streamMode)
            {
                case CryptoStreamMode.Read:
                    transformI = this.transform.CreateDecryptor(decryptedKey, iv);
                    break;
                case CryptoStreamMode.Write:
                    transformI = this.transform.CreateEncryptor(decryptedKey, iv);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Invalid CryptoStreamMode", innerException: null);
            }

            decryptedKey.FillWithZeroes();

            // Create stream around InnerStream with StreamMode and transform.
            this.cryptoStream = new CryptoStream(this.InnerStream.DoNotClose(), transformI, this.streamMode);
        }

        private void CloseTransform()
        {
            if (this.cryptoStream != null)
            {
                try
                {
                    // Only a dispose will flush an entire last block and write the padding bytes.
                    this.cryptoStream.Dispose();
                }
                catch (SystemException)
                {
                    // It appears that when reading sometimes the underlying stream is disposed before this one.
                    if (this.streamMode != CryptoStreamMode.Read)
                    {
                        throw;
                    }
                }

                // With cryptoStream null, the next Read or Write reinitialises, reading or
                // generating a new IV.
                this.cryptoStream = null;
            }

            if (this.transform != null)
            {
                ((IDisposable)this.transform).Dispose();
                this.transform = null;
            }
        }

        public long CalcOutputSize(long dataSize)
        {
            return CryptoUtils.CalcOutputSize(this.cipherMode, BLOCK_SIZE_IN_BYTES, dataSize);
        }

        /// <summary>
        /// Requires a seekable inner stream of at least 32 bytes and restores its position
        /// afterwards.
        /// </summary>
        public void CalcAndSetLength()
        {
            if (!this.InnerStream.CanSeek)
            {
                throw new ArgumentException("Could not calculate length. InnerStream cannot seek");
            }

            long length = this.InnerStream.Length;
            if (length < 32)
            {
                throw new ArgumentException("The InnerStream must be at least 32 bytes long");
            }

            long position = this.InnerStream.Position;

            // Seek to the last block.
            this.InnerStream.SeekExactly(length - 32);

            // Read embedded encrypted padded original length.
            byte[] paddedLength = this.InnerStream.ReadBytes(32);

            // Clone and decrypt key.
            byte[] decryptedKey = ((byte[])this.key.Clone()).Unprotect();
            // Example: if the decrypted final data is 11 bytes, paddingLength is 5.
            int paddingLength = BLOCK_SIZE_IN_BYTES - paddedLength.DecryptWithAesCBC(decryptedKey).Length;
            decryptedKey.FillWithZeroes();

            // Seek back to the original position.
            this.InnerStream.SeekExactly(position);

            // Removes the starting offset, the 16-byte IV and the padding. Example: inner length
            // 1040 with startingPosition 0 and padding 5 gives 1019.
            this.length = length - this.startingPosition - BLOCK_SIZE_IN_BYTES - paddingLength;
        }

        public override bool CanRead
        {
            // The direction is fixed at construction, so a Write-mode stream never reports
            // readable.
            get { return base.CanRead && this.streamMode == CryptoStreamMode.Read; }
        }

        public override bool CanWrite
        {
            get { return base.CanWrite && this.streamMode == CryptoStreamMode.Write; }
        }

        public override long Length
        {
            get
            {
                if (this.length < 0)
                {
                    throw new InvalidOperationException("An AES stream can only return a Length that was previously provided.");
                }

                return this.length;
            }
        }

        public override long Position
        {
            get
            {
                return this.position;
            }

            set
            {
                // Assignment becomes a relative Seek and inherits its seekability requirement.
                this.Seek(value - this.position, SeekOrigin.Current);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // If we have never hit a read or write operation initialize the crypto transform.
            if (this.cryptoStream == null)
            {
                this.InitTransform(false);

                // Without an inner stream InitTransform leaves cryptoStream null, and Read reports
                // end of stream.
                if (this.cryptoStream == null)
                {
                    return 0;
                }
            }

            int read = this.cryptoStream.Read(buffer, offset, count);
            // Advances by the bytes actually returned, which can be fewer than count.
            this.position += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // If we have never hit a read or write operation initialize the crypto transform.
            if (this.cryptoStream == null)
            {
                this.InitTransform(false);
            }

            // Without an inner stream, written data is dropped and position does not move.
            if (this.cryptoStream != null)
            {
                this.cryptoStream.Write(buffer, offset, count);
                this.position += count;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (this.InnerStream == null)
            {
                throw new ObjectDisposedException("Cannot seek in a closed stream.");
            }

            if (!this.InnerStream.CanSeek)
            {
                throw new NotSupportedException(this.InnerStream.GetType().Name + " does not support seeking.");
            }

            // Also serves Position reads and assignments to the current value without touching the
            // transform.
            if (offset == 0 && origin == SeekOrigin.Current)
            {
                return this.position;
            }

            long newPos;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    newPos = offset;
                    break;
                case SeekOrigin.Current:
                    newPos = this.position + offset;
                    break;
                case SeekOrigin.End:
                    // Example: inner length 1000 with startingPosition 0 and offset 0 gives 984.
                    // Padding is not subtracted.
                    newPos = base.Length - this.startingPosition + offset - BLOCK_SIZE_IN_BYTES;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("origin");
            }

            if (newPos < 0)
            {
                throw new ArgumentException("Cannot seek to a negative offset");
            }

            // If the seek is outside the currently "cached" result seek the inner stream to the nearest 16 byte block.
            long seekSize = newPos - this.position;
            // Forward moves of up to 64 KiB are done by reading and discarding through the current
            // transform. Backward or longer moves restart at a block boundary.
            if (seekSize < 0 || seekSize > 65536)
            {
                // Example: newPos 100 gives 96. The 16 bytes before that plaintext block are read
                // as IV, which for CBC lets decryption resume mid-stream.
                long trueNewPos = (newPos / BLOCK_SIZE_IN_BYTES) * BLOCK_SIZE_IN_BYTES;
                long newStreamPos = this.startingPosition + trueNewPos;

                // Close the transform and seek.
                this.CloseTransform();
                this.position = this.InnerStream.Seek(newStreamPos, SeekOrigin.Begin) - this.startingPosition;

                // Reinit the transform.
                this.InitTransform(true);
            }

            // Finally seek the exact requested position by discarding data.
            if (this.position < newPos && this.CanRead)
            {
                // In write mode nothing is discarded, so the returned position can stay at the
                // block boundary below newPos.
                this.ReadBytes((int)(newPos - this.position));
            }

            return this.position;
        }

        public override void SetLength(long value)
        {
            this.length = value;
        }

        public override void Close()
        {
            // The transform is closed first so the last block and padding are written while the
            // inner stream is still open; with nothing written, the IV and a padding block still are.
            if (this.cryptoStream == null && this.streamMode == CryptoStreamMode.Write)
            {
                this.InitTransform(false);
            }
            this.CloseTransform();
            base.Close();
        }
    }
}
