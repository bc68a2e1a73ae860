using System;
using Renvinex.Utilities.Streams;
using System.IO;
using System.Security.Cryptography;

namespace Renvinex.Utilities.Cryptography.OpenSSL
{
    /// <summary>
    /// A stream to perform encryption and decryption using EVP.
    /// </summary>
    public class EvpCipherStream : WrapperStream
    {
        private readonly int _blockSizeInBytes;
        private readonly EvpCipher _cipher;
        private readonly byte[] _key;
        private readonly long _startingPosition;
        private readonly CryptoStreamMode _streamMode;
        private long _length = -1;
        private long _position;

        private byte[] _tempBuffer;
        private int _tempBufferHead;
        private int _tempBufferTail;

        private EvpCipherTransform _transform;
        private bool _innerStreamAtEnd;

        /// <summary>
        /// Initialises the encryption/decryption stream to a customized EVP cipher instance.
        /// </summary>
        /// <param name="cipher">The EVP cipher to use. This should be a clean instance, i.e. without side effects from using the cipher prior.</param>
        /// <param name="key">The key used by the cipher.</param>
        /// <param name="streamMode">The crypto stream mode to use.</param>
        /// <param name="innerStream">The stream with the underlying encrypted/unencrypted data.</param>
        /// <param name="leaveInnerStreamOpen">Indicates whether the inner stream will be left open when this stream closes.</param>
        public EvpCipherStream(EvpCipher cipher, byte[] key, CryptoStreamMode streamMode, Stream innerStream, bool leaveInnerStreamOpen) : base(innerStream, leaveInnerStreamOpen)
        {
            CryptoUtils.ValidateKey(key);

            try
            {
                _key = Extensions.Protect(key.ToAesKey(256));
            }
            catch (Exception)
            {
                if (!leaveInnerStreamOpen && innerStream != null)
                {
                    innerStream.Close();
                }

                throw;
            }

            _streamMode = streamMode;
            _cipher = cipher;

            if (InnerStream != null && InnerStream.CanSeek)
            {
                _startingPosition = InnerStream.Position;
            }

            _blockSizeInBytes = cipher.BlockSize / 8;

            // allocate temp buffer with room for 64k of data and one block
            _tempBuffer = new byte[0x10000 + _blockSizeInBytes];
        }

        private void InitTransform(bool forceIvRead)
        {
            if (InnerStream == null)
            {
                // nothing to do as user can't read/write
                return;
            }

            var iv = new byte[_blockSizeInBytes];

            if (forceIvRead || _streamMode == CryptoStreamMode.Read)
            {
                InnerStream.ReadBuffer(iv, 0, iv.Length);
            }
            else
            {
                iv.FillWithRandomData();
                InnerStream.Write(iv, 0, iv.Length);
            }

            // TransformBlock() etc. might want to zero this if it's in their finalize block, so unprotect a copy of the key
            var keyCopy = ((byte[])this._key.Clone()).Unprotect();

            _transform = _cipher.CreateTransform(keyCopy, iv, _streamMode == CryptoStreamMode.Write);

            keyCopy.FillWithZeroes();
        }

        private void CloseTransform()
        {
            if (_transform != null)
            {
                _transform.Dispose();
                _transform = null;
            }
        }

        private static byte CalcPaddingBytesRequired(int blockSizeInBytes, long length)
        {
            var remainder = length % blockSizeInBytes;
            if (remainder != 0)
            {
                return (byte)(blockSizeInBytes - remainder);
            }

            return (byte)blockSizeInBytes;
        }

        /// <summary>
        /// Determines the real length of this stream based on the inner stream, subtracting the starting position and the initialisation vectors, and sets it as this stream's length.
        /// If the cipher mode is CBC, it will also require a read of 2 blocks from inner stream to calculate the padding of the last block.
        /// </summary>
        public void CalcAndSetLength()
        {
            if (!InnerStream.CanSeek)
            {
                throw new ArgumentException("Could not calculate length. InnerStream cannot seek");
            }

            long innerStreamLength = InnerStream.Length;
            long innerStreamStartingPosition = InnerStream.Position;
            var keyCopy = ((byte[])this._key.Clone()).Unprotect();

            if (_cipher.Mode == CipherMode.CBC)
            {
                // Calculate number of bytes needed for padding
                int twoBlockSize = _blockSizeInBytes * 2;
                InnerStream.SeekExactly(innerStreamLength - twoBlockSize);
                var cipherText = InnerStream.ReadBytes(twoBlockSize);
                int bufferSizeRequired;

                using (var transform = _cipher.CreateTransform(keyCopy, cipherText, false))
                {
                    bufferSizeRequired = _blockSizeInBytes - transform.TransformFinalBlock(cipherText, _blockSizeInBytes, _blockSizeInBytes).Length;
                }

                _length = innerStreamLength - _startingPosition - _blockSizeInBytes - bufferSizeRequired;
            }
            else
            {
                InnerStream.SeekExactly(innerStreamLength - _blockSizeInBytes);
                var cipherText = InnerStream.ReadBytes(_blockSizeInBytes);
                int bufferSizeRequired;

                using (var transform = _cipher.CreateTransform(keyCopy, null, false))
                {
                    bufferSizeRequired = _blockSizeInBytes - transform.TransformFinalBlock(cipherText, 0, _blockSizeInBytes).Length;
                }

                _length = innerStreamLength - _startingPosition - _blockSizeInBytes - bufferSizeRequired;
            }

            keyCopy.FillWithZeroes();

            InnerStream.SeekExactly(innerStreamStartingPosition);
        }

        /// <inheritdoc />
        public override bool CanRead
        {
            get
            {
                return base.CanRead && _streamMode == CryptoStreamMode.Read;
            }
        }

        /// <inheritdoc />
        public override bool CanWrite
        {
            get
            {
                return base.CanWrite && _streamMode == CryptoStreamMode.Write;
            }
        }

        /// <inheritdoc />
        public override long Length
        {
            get
            {
                // calculating length is so expensive that we require it be explicitly set and return it thereafter
                if (_length < 0)
                {
                    throw new InvalidOperationException("An EVP cipher stream can only return a Length that was previously provided.");
                }

                return _length;
            }
        }

        /// <inheritdoc />
        public override long Position
        {
            get
            {
                return _position;
            }

            set
            {
                Seek(value - _position, SeekOrigin.Current);
            }
        }

        /// <inheritdoc />
        public override int Read(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);

            int bytesRead = 0;

            while (count > 0)
            {
                int readLen = _tempBufferTail - _tempBufferHead;

                if (readLen > 0)
                {
                    // bytes are available to read - send them to caller
                    if (readLen > count)
                    {
                        readLen = count;
                    }

                    Buffer.BlockCopy(_tempBuffer, _tempBufferHead, buffer, offset, readLen);
                    _tempBufferHead += readLen;
                    offset += readLen;
                    count -= readLen;
                    bytesRead += readLen;
                }
                else
                {
                    // no bytes amongst what was decrypted last - need to read from inner stream and decrypt
                    if (_transform == null)
                    {
                        if (_innerStreamAtEnd)
                        {
                            // nothing left for us to do
                            break;
                        }

                        // Try to create a transform - it will fail if the inner stream is empty
                        InitTransform(false);

                        if (_transform == null)
                        {
                            // Inner stream is empty - flag it
                            _innerStreamAtEnd = true;
                            break;
                        }
                    }

                    // using temp buffer as output, read and decrypt bytes
                    _tempBufferHead = 0;
                    int read = InnerStream.Read(buffer, offset, count);

                    if (read > 0)
                    {
                        // got more bytes to read - amount of bytes decrypted will be different typically so we move it to temp buffer
                        int lenRequired = read + _blockSizeInBytes;

                        if (_tempBuffer.Length < lenRequired)
                        {
                            Array.Resize(ref _tempBuffer, lenRequired);
                        }

                        _tempBufferTail = _transform.TransformBlock(buffer, offset, read, _tempBuffer, 0);
                    }
                    else
                    {
                        // inner stream reached end, mark as such and do final decryption
                        _innerStreamAtEnd = true;
                        _tempBufferTail = _transform.Finalize(_tempBuffer, 0, 0, ref _tempBuffer, 0);
                        CloseTransform();
                    }
                }
            }

            _position += bytesRead;

            return bytesRead;
        }

        /// <inheritdoc />
        public override void Write(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);

            if (_transform == null)
            {
                InitTransform(false);

                if (_transform == null)
                {
                    return;
                }
            }

            // allocate temp buffer if needed
            if (_tempBuffer.Length < count + _blockSizeInBytes)
            {
                Array.Resize(ref _tempBuffer, count + _blockSizeInBytes);
            }

            // encrypt to temp buffer then write to inner stream
            int encryptedLen = _transform.TransformBlock(buffer, offset, count, _tempBuffer, 0);

            if (encryptedLen > 0)
            {
                InnerStream.Write(_tempBuffer, 0, encryptedLen);
            }

            _position += count;
        }

        /// <inheritdoc />
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (InnerStream == null)
            {
                throw new ObjectDisposedException("Cannot seek in a closed stream.");
            }

            if (!InnerStream.CanSeek)
            {
                throw new NotSupportedException(InnerStream.GetType().Name + " does not support seeking.");
            }

            if (offset == 0 && origin == SeekOrigin.Current)
            {
                return _position;
            }

            long newPos;

            switch (origin)
            {
                case SeekOrigin.Begin:
                    newPos = offset;
                    break;

                case SeekOrigin.Current:
                    newPos = _position + offset;
                    break;

                case SeekOrigin.End:
                    newPos = base.Length - _startingPosition + offset - _blockSizeInBytes;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(origin));
            }

            if (newPos < 0)
            {
                throw new ArgumentException("Cannot seek to a negative offset");
            }

            // keep track and calc inner stream version which includes iv
            long lengthInBlocks = (newPos / _blockSizeInBytes) * _blockSizeInBytes;
            long innerStreamPosition = _startingPosition + lengthInBlocks;
            _position = InnerStream.Seek(innerStreamPosition, SeekOrigin.Begin) - _startingPosition;

            _innerStreamAtEnd = false;
            _tempBufferHead = 0;
            _tempBufferTail = 0;
            CloseTransform();


            if (_position < newPos)
            {
                // we can't stop on a partial block, so resume encryption, read to requested position then resume writing to inner stream

                var lengthRequired = (int)(newPos - _position);

                if (CanRead)
                {
                    InitTransform(true);
                    this.ReadBytes(lengthRequired);
                }
                else
                {
                    // to keep seek fast, we don't track the encryption state which means that in the worst case estimation
                    // (seek to position x, with x > current position y, followed by a read) we instead create 2 transforms + 1 preflight transform.

                    // get the IV from the current CBC chain and the next block which contains the partial block
                    var currentIv = InnerStream.ReadBytes(_blockSizeInBytes);
                    var lastFullBlock = InnerStream.ReadBytes(_blockSizeInBytes);

                    InnerStream.SeekExactly(innerStreamPosition);

                    // calculate partial block - we need to zero the key here as it's not in a finally block
                    var keyCopy = ((byte[])this._key.Clone()).Unprotect();

                    byte[] fullPlainText;

                    using (var noPaddingCipher = _cipher.Clone())
                    {
                        noPaddingCipher.Padding = PaddingMode.None;

                        using (var transform = noPaddingCipher.CreateTransform(keyCopy, currentIv, false))
                        {
                            keyCopy.FillWithZeroes();
                            fullPlainText = transform.TransformFinalBlock(lastFullBlock, 0, lastFullBlock.Length);
                        }
                    }

                    if (fullPlainText.Length < lengthRequired)
                    {
                        throw new InvalidOperationException("Unable to resume within partial block");
                    }

                    InitTransform(true);
                    Write(fullPlainText, 0, lengthRequired);
                }
            }
            else
            {
                InitTransform(true);
            }

            return _position;
        }

        /// <inheritdoc />
        public override void SetLength(long value)
        {
            _length = value;
        }

        /// <inheritdoc />
        public override void Close()
        {
            if (_transform == null && _streamMode == CryptoStreamMode.Write)
            {
                // nothing was written: the IV and a padding block still make the stream decryptable
                InitTransform(false);
            }

            if (_transform != null)
            {
                if (_streamMode == CryptoStreamMode.Write)
                {
                    int bytesWritten = _transform.Finalize(_tempBuffer, 0, 0, ref _tempBuffer, 0);
                    if (bytesWritten > 0)
                    {
                        InnerStream.Write(_tempBuffer, 0, bytesWritten);
                    }
                }

                CloseTransform();
            }

            Array.Clear(_tempBuffer, 0, _tempBuffer.Length);
            base.Close();
        }
    }
}
