using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Security.Cryptography;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Cryptography.Blowfish
{
  /// <summary>
  /// Represents an object that can be used to perform Blowfish encryption or decryption on a stream.
  /// </summary>
  /// <remarks>
  /// <para>This object is a true Stream decendant and can be used anywhere a Stream can be used (and not just with CryptoStream.)
  /// It is also more feature rich than CryptoStream, supporting both rolling IV with CBC, and proper PKCS#7 pad byte behaviour.</para>
  /// </remarks>
  public sealed class BlowfishStream : WrapperStream
  {
    // fixed size of blocks to work with
    private const int BLOCK_SIZE = 8;

    // cached decrypted data of the outer block being decrypted
    private readonly byte[] lastBlockDecrypted;

    // cached version of last encrypted block if final block has pad data and must be treated differently
    private readonly byte[] lastBlockEncrypted;

    // are we at the very end of the encrypted stream?
    private bool atEndOfStream;

    // current decrypted data block limits
    private int blockHead;
    private int blockTail;
    private int encryptedBlockLength;

    // buffer used to encrypt data on-the-fly
    private readonly byte[] encryptionBuffer;

    // number of bytes currently in encryptionBuffer
    private int bytesInEncryptionBuffer;

    // total bytes written so far - kept track of so stream length can be returned
    private long bytesWrittenSoFar;

    // delegate to invalidate the cipher
    private readonly Action invalidateCodec;

    // the IV
    private readonly byte[] iv;

    // delegate to set the initialisation vector of the encrypting/decrypting implementation
    private readonly SetIVDelegate setIV;

    // delegate to do return buffer-to-buffer encryption/decryption
    private readonly TransformDataDelegate transformData;

    // whether we've committed what needs to be committed at the inner stream
    private bool didFlush; // write mode only

    // whether the IV has been fetched from/written to the stream and applied to the cipher
    private bool ivIsValid;

    // position in inner stream where actual data begins (read/write modes must respect this if otherwise unused initial data exists)
    private readonly long innerStartPos;
    
    /// <summary>
    /// Gets the cipher mode that is in effect.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1721")]
    public CipherMode CipherMode { [DebuggerStepThrough] get; private set; }

    /// <summary>
    /// Gets the type of Blowfish stream this object was created for reading from or writing to.
    /// </summary>
    public CryptoStreamMode StreamMode { [DebuggerStepThrough] get; private set; }

    /// <summary>
    /// Gets the underlying stream's length plus any bytes that have been written but not yet flushed to the underlying stream.
    /// </summary>
    /// <returns>The total possible length of this stream.</returns>
    public override long Length
    {
      [DebuggerStepThrough]
      get
      {
        if (!LengthIsKnown)
        {
          switch (StreamMode)
          {
            case CryptoStreamMode.Read:
              length = InnerStream.Length - innerStartPos;  // this is the best we can do
              if (UsesIV)
              {
                length -= BLOCK_SIZE;
              }
              if (UsesPadding)
              {
                long oldPosition = Position;
                try
                {
                  long posOfFinalBlock = InnerStream.Length - BLOCK_SIZE;
                  if (UsesIV)
                  {
                    posOfFinalBlock -= BLOCK_SIZE;
                  }
                  long reachedPosition = InnerStream.Seek(posOfFinalBlock, SeekOrigin.Begin);
                  if (reachedPosition != posOfFinalBlock)
                  {
                    throw new IOException("Unable to seek to desired offset within file to determine blowfish padding ({0} desired, {1} reached)".FormatWith(posOfFinalBlock, reachedPosition));
                  }
                  InvalidateIV();
                  ValidateIV(CryptoStreamMode.Read);
                  var finalBlock = InnerStream.ReadBytes(BLOCK_SIZE);
                  transformData(finalBlock, 0, finalBlock, 0, BLOCK_SIZE);
                  byte padding = finalBlock[BLOCK_SIZE - 1];  // this final byte tells us how many bytes were padded
                  CheckPkcsPadding(padding);
                  length -= padding;
                }
                finally
                {
                  Position = oldPosition;
                }
              }
              break;

            case CryptoStreamMode.Write:
              return CalcOutputSize(CipherMode, bytesWrittenSoFar);

            default:
              throw new ArgumentOutOfRangeException();
          }
        }
        return length;
      }
    }

    /// <summary>
    /// Releases the unmanaged resources used by the <see cref="Stream"/> and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing"><see langword="true" /> to release both managed and unmanaged resources; <see langword="false" /> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
      FlushFinalBlock();
      if (encryptionBuffer != null)
      {
        encryptionBuffer.FillWithZeroes();
      }
      if (invalidateCodec != null)
      {
        invalidateCodec();
      }
      base.Dispose(disposing);
    }

    private void FlushFinalBlock()
    {
      if ((StreamMode == CryptoStreamMode.Write) && !didFlush)
      {
        ValidateIV(); // write the IV even if nothing was written
        if (UsesPadding)
        {
          int freeSpaceInBuffer = encryptionBuffer.Length - bytesInEncryptionBuffer;
          if (freeSpaceInBuffer < BLOCK_SIZE)
          {
            FlushEncryptionBuffer();
          }
          byte paddingBytesRequired = CalcPaddingBytesRequired(bytesInEncryptionBuffer);
          encryptionBuffer.FillWith(paddingBytesRequired, bytesInEncryptionBuffer, paddingBytesRequired);
          bytesInEncryptionBuffer += paddingBytesRequired;
        }
        while (bytesInEncryptionBuffer > 0)
        {
          FlushEncryptionBuffer();
        }
        didFlush = true;
      }
    }

    /// <summary>
    /// Calculates the number of bytes that will be padded for the given length.
    /// </summary>
    /// <param name="length">The length of data that needs to be padded</param>
    /// <returns>The number of bytes that would be padded</returns>
    [SuppressMessage("Microsoft.Design", "CA1062")]
    public static byte CalcPaddingBytesRequired(long length)
    {
      long rem = length % BLOCK_SIZE;
      if (rem != 0)
      {
        return (byte)(BLOCK_SIZE - rem);  // min. is 1, max. is 8
      }
      return BLOCK_SIZE;  // a pad may be required even if everything fits
    }

    /// <summary>
    /// Calculates the size of the block in the BlowfishStream output when given an inputStreamSize.
    /// </summary>
    /// <param name="dataSize">Size of the data.</param>
    /// <returns>The calculated size of the output stream to get the blowfish output.</returns>
    public long CalcOutputSize(long dataSize)
    {
      return CalcOutputSize(CipherMode, dataSize);
    }

    /// <summary>
    /// Calculates the size of the block in the BlowfishStream output when given an inputStreamSize.
    /// </summary>
    /// <param name="cipherMode">The cipher mode.</param>
    /// <param name="dataSize">Size of the data.</param>
    /// <returns>The calculated size of the output stream to get the blowfish output.</returns>
    public static long CalcOutputSize(CipherMode cipherMode, long dataSize)
    {
      long length;
      switch (cipherMode)
      {
        case CipherMode.CBC:
          length = BLOCK_SIZE + dataSize + CalcPaddingBytesRequired(dataSize); // 8 for the initial block of random data
          break;

        case CipherMode.ECB:
          length = dataSize + CalcPaddingBytesRequired(dataSize);
          break;

        default:
          throw new ArgumentOutOfRangeException(nameof(cipherMode), Properties.Resources.Only_CBC_and_ECB_ciphers_are_supported);
      }
      return length;
    }

    /// <summary>
    /// Gets a value indicating whether length of this stream is known.
    /// </summary>
    /// <value>
    /// 	<see langword="true"/> if length of this stream is known; otherwise, <see langword="false"/>.
    /// </value>
    /// <remarks>
    /// This property is useful to help determine whether checking
    /// the <see cref="Length" /> property will trigger potential
    /// expensive length determination operations.
    /// </remarks>
    public bool LengthIsKnown
    {
      get
      {
        return (length >= 0);
      }
    }

    /// <summary>
    /// Gets a value indicating whether the current cipher mode uses an initialisation vector.
    /// </summary>
    public bool UsesIV
    {
      [DebuggerStepThrough]
      get { return (CipherMode != CipherMode.ECB); }
    }

    /// <summary>
    /// Gets a value indicating whether padding is included and used in the current file.
    /// </summary>
    [ContractVerification(false)]
    public bool UsesPadding
    {
      [DebuggerStepThrough]
      get { return true; } // much easier to use the CMS PKCS#7 format and avoid file length extending/truncation games
    }

    private void CheckPkcsPadding(byte paddingBytes)
    {
      if ((paddingBytes == 0) || (paddingBytes > BLOCK_SIZE))
      {
        string message = Properties.Resources.Invalid_number_of_padding_bytes + paddingBytes.ToString();
        var fs = InnerStream as FileStream;
        if (fs != null && !string.IsNullOrEmpty(fs.Name))
        {
          message += "; file = " + fs.Name;
        }
        throw new InvalidDataException(message);
      }
    }

    // we need the length as an instance variable, rather than defining it as private long length { get; get; }, because we need to ask whether it has been established - it's more efficient (as well as clearer) to do that than to use a nullable long
    // also note that the length if we're deciphering is the length of the deciphered stream which is different from the length of the actual underlying stream
    private long length = -1; // only calculate it when we need to (negative values mean not calculated yet)

    /// <summary>
    /// Gets or sets the position with the current stream.
    /// </summary>
    /// <value>
    /// Current position of this <see cref="BlowfishStream" />.
    /// </value>
    /// <exception cref="System.IO.IOException">
    /// An I/O error occurs.
    /// </exception>
    /// <exception cref="NotSupportedException">Assigning a value to this property is not supported.</exception>
    public override long Position
    {
      [DebuggerStepThrough]
      get
      {
        long pos = base.Position - innerStartPos;
        if (UsesIV && (pos >= BLOCK_SIZE))
        {
          pos -= BLOCK_SIZE;
        }
        if (StreamMode == CryptoStreamMode.Read)
        {
          // bytes read ahead from the inner stream and not handed out yet are not passed, nor is the padding once the final block is decrypted
          pos -= (blockTail - blockHead) + encryptedBlockLength;
          if (atEndOfStream && UsesPadding)
          {
            pos -= lastBlockDecrypted[BLOCK_SIZE - 1];
          }
        }
        return pos;
      }
      [DebuggerStepThrough]
      set
      {
        Seek(value, SeekOrigin.Begin);
      }
    }

    /// <summary>
    /// Initialises a new instance of the <see cref="BlowfishStream"/> class.
    /// </summary>
    /// <param name="key">The full Blowfish key as an array of bytes.</param>
    /// <param name="streamMode">Whether to read or write the stream.</param>
    /// <param name="cipherMode">The cipher to use (CBC is recommended for most operations).</param>
    /// <param name="innerStream">The inner stream.</param>
    /// <param name="leaveInnerStreamOpen">if set to <see langword="true" />, the <paramref name="innerStream">inner stream</paramref> will be left open when this instance is disposed.</param>
    /// <exception cref="ArgumentNullException">When one of the arguments is null.</exception>
    /// <exception cref="ArgumentException">If the supplied key is not valid.</exception>
    public BlowfishStream(byte[] key, CryptoStreamMode streamMode, CipherMode cipherMode, Stream innerStream, bool leaveInnerStreamOpen)
      :
      base(innerStream, leaveInnerStreamOpen)
    {
      try
      {
        CryptoUtils.ValidateKey(key);
      }
      catch (Exception)
      {
        if (!leaveInnerStreamOpen && (innerStream != null))
        {
          innerStream.Close();
        }
        throw;
      }

      switch (streamMode)
      {
        case CryptoStreamMode.Read:
          if (!innerStream.CanRead)
          {
            throw new ArgumentException("A readable stream is required for decryption.", nameof(innerStream));
          }
          break;

        case CryptoStreamMode.Write:
          if (!innerStream.CanWrite)
          {
            throw new ArgumentException("A writable stream is required for encryption.", nameof(innerStream));
          }
          encryptionBuffer = new byte[65536]; // 64 KB is probably a reasonable size to encrypt before writing to the underlying stream
          break;

        default:
          throw new ArgumentOutOfRangeException(nameof(streamMode));
      }

      // all modes operate on one block at a time
      lastBlockDecrypted = new byte[BLOCK_SIZE];
      lastBlockEncrypted = new byte[BLOCK_SIZE];

      // CipherMode must be set before ValidateIV is invoked
      //
      // because BlowfishCipher is written too abstractly, we have to use these delegates in order to call the right methods on the CBC and ECB forms in the most efficient way possible
      // see http://tools.ietf.org/html/rfc2315 for details: 9.3 Processing content, 9.4 Generating signatures
      switch (cipherMode)
      {
        case CipherMode.CBC:
          {
            var c = new BlowfishCBC(key, 0, key.Length);
            invalidateCodec = c.Invalidate;
            setIV = c.SetIV;
            if (streamMode == CryptoStreamMode.Read)
            {
              transformData = c.Decrypt;
            }
            else
            {
              transformData = c.Encrypt;
            }
          }
          break;

        case CipherMode.ECB:
          {
            var c = new BlowfishECB(key, 0, key.Length);
            invalidateCodec = c.Invalidate;
            if (streamMode == CryptoStreamMode.Read)
            {
              transformData = c.Decrypt;
            }
            else
            {
              transformData = c.Encrypt;
            }
          }
          break;

        default:
          throw new ArgumentOutOfRangeException(nameof(cipherMode), Properties.Resources.Only_CBC_and_ECB_ciphers_are_supported);
      }
      CipherMode = cipherMode;

      StreamMode = streamMode;

      if (UsesIV)
      {
        iv = new byte[BLOCK_SIZE].FillWithRandomData();
      }

      // remember start position so we can use stream start as offset zero
      if (InnerStream.CanSeek)
      {
        innerStartPos = InnerStream.Position;
      }
    }

    #region Stream overrides

    /// <summary>
    /// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
    /// </summary>
    public override void Close()
    {
      FlushFinalBlock();
      base.Close();
    }

    /// <summary>
    /// Gets a value indicating whether the current <see cref="Stream"/> supports reading.
    /// </summary>
    /// <value>
    /// <see langword="true"/> if the stream supports reading; otherwise, <see langword="false"/>.
    /// </value>
    public override bool CanRead
    {
      [DebuggerStepThrough]
      get
      {
        return StreamMode == CryptoStreamMode.Read;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the current <see cref="Stream"/> supports writing.
    /// </summary>
    /// <value>
    /// <see langword="true"/> if the stream supports writing; otherwise, <see langword="false"/>.
    /// </value>
    public override bool CanWrite
    {
      [DebuggerStepThrough]
      get
      {
        return StreamMode == CryptoStreamMode.Write;
      }
    }


    /// <summary>
    /// Gets a value indicating whether the current <see cref="Stream"/> supports seeking.
    /// </summary>
    /// <value>
    /// <see langword="true"/> if the stream supports seeking; otherwise, <see langword="false"/>.
    /// </value>
    public override bool CanSeek
    {
      [DebuggerStepThrough]
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
    /// </summary>
    /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source.</param>
    /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream.</param>
    /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
    /// <returns>
    /// The total number of bytes read into the buffer. This can be less than the number of bytes requested if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.
    /// </returns>
    [ContractVerification(false)]
    public override int Read(byte[] buffer, int offset, int count)
    {
      if (count <= 0)
      {
        return 0;
      }

      ValidateIV(); // fetch IV and feed to decrypting engine, but do only once ever

      int bytesRead = 0;
      do
      {
        int bytesInDecryptedBlock = blockTail - blockHead;
        if (bytesInDecryptedBlock > 0)
        {
          if (bytesInDecryptedBlock > count)
          {
            bytesInDecryptedBlock = count;
          }
          Buffer.BlockCopy(lastBlockDecrypted, blockHead, buffer, offset, bytesInDecryptedBlock);
          bytesRead += bytesInDecryptedBlock;
          blockHead += bytesInDecryptedBlock;
          if (blockHead == blockTail)
          {
            // reset because block has been used up completely
            blockHead = 0;
            blockTail = 0;
            if (atEndOfStream)
            {
              break;
            }
          }
          offset += bytesInDecryptedBlock;
          count -= bytesInDecryptedBlock;

          if (count == 0)
          {
            break;
          }
        }
        if (blockHead != blockTail)
        {
          throw new InvalidDataException("The decrypted buffer must be empty at this point in BlowfishStream.");
        }

        if (atEndOfStream)
        {
          return bytesRead;
        }
        int bytesRemainingToRead = count / BLOCK_SIZE;

        if (bytesRemainingToRead == 0)
        {
          FillEncryptedBlock(UsesPadding);
          if (encryptedBlockLength > 0)
          {
            // decrypt final block of data
            blockHead = 0;
            blockTail = transformData(lastBlockEncrypted, 0, lastBlockDecrypted, 0, encryptedBlockLength);
            if (blockTail != encryptedBlockLength)
            {
              throw new InvalidDataException("All the encrypted data should have been decrypted in BlowfishStream.");
            }
            encryptedBlockLength = 0; // block has been decrypted
            FillEncryptedBlock(false);
          }
          if (encryptedBlockLength == 0)
          {
            atEndOfStream = true; // we've reached the end of the stream
            if (UsesPadding)
            {
              if (blockTail < BLOCK_SIZE)
              {
                ThrowPrematureEndOfDataException();
              }
              byte b = lastBlockDecrypted[BLOCK_SIZE - 1];
              CheckPkcsPadding(b);
              blockTail -= b;
            }
            if (blockHead == blockTail)
            {
              break;  // we're at the end of the underlying stream exactly
            }
          }
          continue;
        }

        int bytesWritten = offset;
        Buffer.BlockCopy(lastBlockEncrypted, 0, buffer, offset, encryptedBlockLength);
        offset += encryptedBlockLength;
        int innerBytesRequested = count - encryptedBlockLength;
        int innerBytesRead = InnerStream.ReadGreedy(buffer, offset, innerBytesRequested);
        offset += innerBytesRead;
        int bytesToDecrypt = offset - bytesWritten;
        int bytesDecrypted = transformData(buffer, bytesWritten, buffer, bytesWritten, bytesToDecrypt);
        encryptedBlockLength = bytesToDecrypt - bytesDecrypted;
        offset -= encryptedBlockLength;
        Buffer.BlockCopy(buffer, offset, lastBlockEncrypted, 0, encryptedBlockLength);
        if (UsesPadding)
        {
          if (bytesDecrypted < BLOCK_SIZE)
          {
            ThrowPrematureEndOfDataException();
          }
          blockTail = BLOCK_SIZE;
          Buffer.BlockCopy(buffer, bytesWritten + bytesDecrypted - BLOCK_SIZE, lastBlockDecrypted, 0, BLOCK_SIZE);
          bytesDecrypted -= BLOCK_SIZE;
          offset -= BLOCK_SIZE;
          FillEncryptedBlock(false);
          if (encryptedBlockLength == 0)
          {
            atEndOfStream = true;
          }
          else if (encryptedBlockLength < BLOCK_SIZE)
          {
            ThrowPrematureEndOfDataException();
          }
        }
        if ((innerBytesRead < innerBytesRequested) || atEndOfStream)
        {
          atEndOfStream = true;
          if (encryptedBlockLength > 0)
          {
            ThrowPrematureEndOfDataException();
          }
          if (UsesPadding)
          {
            byte b = lastBlockDecrypted[BLOCK_SIZE - 1];
            CheckPkcsPadding(b);
            blockTail = BLOCK_SIZE - b;
          }
        }
        bytesRead += bytesDecrypted;
        count -= bytesDecrypted;
      } while (count > 0);
      return bytesRead;
    }

    /// <summary>
    /// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
    /// </summary>
    /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream.</param>
    /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.</param>
    /// <param name="count">The number of bytes to be written to the current stream.</param>
    public override void Write(byte[] buffer, int offset, int count)
    {
      ValidateIV(); // fetch IV and feed to decrypting engine, but do only once ever

      do
      {
        int bytesToFlush = encryptionBuffer.Length - bytesInEncryptionBuffer;
        if (bytesToFlush > count)
        {
          bytesToFlush = count;
        }
        if (bytesToFlush > 0)
        {
          Buffer.BlockCopy(buffer, offset, encryptionBuffer, bytesInEncryptionBuffer, bytesToFlush);
          bytesInEncryptionBuffer += bytesToFlush;
          offset += bytesToFlush;
          count -= bytesToFlush;
        }
        FlushEncryptionBuffer();
      } while (count > 0);
    }

    /// <summary>
    /// Sets the position within the current stream.
    /// </summary>
    /// <param name="offset">A byte offset relative to the origin parameter.</param>
    /// <param name="origin">A value of type <see cref="System.IO.SeekOrigin"/> indicating the reference point used to obtain the new position.</param>
    /// <returns>The new position within the current stream.</returns>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="origin"/> is out of range.</exception>
    /// <exception cref="NotSupportedException">The underlying/inner stream does not supports seeking.</exception>
    /// <remarks>
    /// <para>
    /// Seeking is a little challenging with encrypted streams because arbitrary seeking is then relatively impossible.
    /// </para>
    /// <para>
    /// We therefore only support SeekOrigin.Begin to move to the block containing the desired position, then we
    /// invalidate the IV and decrypt/encrypt to move the the exact desired position.
    /// </para>
    /// </remarks>
    public override long Seek(long offset, SeekOrigin origin)
    {
      if (!InnerStream.CanSeek)
      {
        throw new NotSupportedException((InnerStream.GetType().Name + " does not support seeking."));
      }

      long currentPosition = innerStartPos + Position;
      long newPosition;
      switch (origin)
      {
        case (SeekOrigin.Begin):
          if (UsesIV)
          {
            newPosition = (innerStartPos + offset) + BLOCK_SIZE;
          }
          else
          {
            newPosition = innerStartPos + offset;
          }
          break;

        case (SeekOrigin.Current):
          if (offset < 0)
          {
            return Position;
          }
          if (UsesIV)
          {
            newPosition = (currentPosition + offset) + BLOCK_SIZE;
          }
          else
          {
            newPosition = currentPosition + offset;
          }
          break;

        case (SeekOrigin.End):
          newPosition = base.Length + offset;
          break;

        default:
          throw new ArgumentOutOfRangeException(nameof(origin));
      }

      int extraBytes = (int)((newPosition - innerStartPos) % BLOCK_SIZE);
      if (extraBytes > 0)
      {
        newPosition -= extraBytes;
      }

      if (lastBlockDecrypted != null)
      {
        lastBlockDecrypted.FillWithZeroes();
      }
      blockHead = 0;
      blockTail = 0;
      encryptedBlockLength = 0;

      atEndOfStream = UsesIV ? newPosition > (base.Length - BLOCK_SIZE) : newPosition > base.Length;
      InvalidateIV();
      if (newPosition > 0 && UsesIV)
      {
        newPosition = base.Seek(newPosition - BLOCK_SIZE, SeekOrigin.Begin);
        ValidateIV(CryptoStreamMode.Read);
      }
      else
      {
        newPosition = base.Seek(newPosition, SeekOrigin.Begin);
      }
      if (extraBytes > 0)
      {
        newPosition += this.ReadBytes(extraBytes).Length;
      }
      return newPosition - innerStartPos;
    }

    /// <summary>
    /// Sets the length of this stream.
    /// </summary>
    /// <param name="value">The desired length of the stream, when within lower and upper bounds.</param>
    public override void SetLength(long value)
    {
      length = value; // if we want to force the length, then we don't need to care what the original length was
    }

    #endregion Stream overrides

    #region Stream helper functions

    private void FlushEncryptionBuffer()
    {
      if (bytesInEncryptionBuffer <= 0)
      {
        return;
      }

      int bytesToWrite = transformData(encryptionBuffer, 0, encryptionBuffer, 0, bytesInEncryptionBuffer);
      if (bytesToWrite == 0)
      {
        return;
      }
      if (InnerStream != null)
      {
        InnerStream.Write(encryptionBuffer, 0, bytesToWrite);
      }

      bytesWrittenSoFar += bytesToWrite;

      bytesInEncryptionBuffer -= bytesToWrite;
      if (bytesInEncryptionBuffer > 0)
      {
        Buffer.BlockCopy(encryptionBuffer, bytesToWrite, encryptionBuffer, 0, bytesInEncryptionBuffer);
      }
    }

    private void InvalidateIV()
    {
      if (ivIsValid && (iv != null))
      {
        iv.FillWithRandomData();
        ivIsValid = false;
      }
    }

    private void ValidateIV()
    {
      ValidateIV(StreamMode);
    }

    private void ValidateIV(CryptoStreamMode streamMode)
    {
      if (!ivIsValid)
      {
        if (UsesIV)
        {
          switch (streamMode)
          {
            case CryptoStreamMode.Read: // fetch IV
              InnerStream.ReadBuffer(iv);  // always 8 bytes in size
              break;

            case CryptoStreamMode.Write: // write IV
              InnerStream.Write(iv);
              break;

            default:
              throw new ArgumentOutOfRangeException(nameof(streamMode));
          }
          SetCodecIV();
        }
        ivIsValid = true;
      }
    }

    private void SetCodecIV()
    {
      if (setIV != null)
      {
        setIV(iv, 0);
      }
    }

    private void FillEncryptedBlock(bool abortIfNotFilled)
    {
      if (encryptedBlockLength < BLOCK_SIZE)
      {
        encryptedBlockLength += InnerStream.ReadGreedy(lastBlockEncrypted, encryptedBlockLength, BLOCK_SIZE - encryptedBlockLength);
        if (abortIfNotFilled && (encryptedBlockLength < BLOCK_SIZE))
        {
          ThrowPrematureEndOfDataException();
        }
      }
    }

    private static void ThrowPrematureEndOfDataException()
    {
      throw new EndOfStreamException("Premature end of encrypted data.");
    }

    #endregion Stream helper functions

    #region Local delegates

    private delegate void SetIVDelegate(byte[] buffer, int offset);

    private delegate int TransformDataDelegate(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count);

    #endregion Local delegates
  }
}
