/*
 * Picks a CRC-32, MD5, SHA-1, SHA-256 and AES implementation once, in the static constructor, and
 * exposes each choice as a shared instance or a factory delegate. The native OpenSSL (or native
 * CRC-32) variant is tried first, and a failure falls back to the .NET provider classes. The
 * remaining helpers check encryption keys, compute padding and cipher output sizes, and derive a
 * SHA-256 transport key from an account GUID, a backup date and a data key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using NLog;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Cryptography
{
  public static class CryptoUtils
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public const int MD5_HASH_SIZE = 16;
    public const int SHA256_HASH_SIZE = 32;
    public const int AES_KEY_SIZE = 32;
    public const int AES_BLOCK_SIZE = 16;

    /// <summary>
    /// Single instances built once at startup; callers that need their own hashing object use the
    /// matching Create delegate, which returns a new instance on each call.
    /// </summary>
    public static readonly HashAlgorithm SharedMd5;
    public static readonly HashAlgorithm SharedSha1;
    public static readonly HashAlgorithm SharedSha256;

    /// <summary>
    /// These delegates are assigned only in the static constructor, so every later caller gets the
    /// implementation chosen there.
    /// </summary>
    public static readonly Func<Crc32> CreateCrc32;
    public static readonly Func<byte[], int, int, uint> ToCrc32;

    public static readonly Func<HashAlgorithm> CreateMd5;
    public static readonly Func<HashAlgorithm> CreateSha1;
    public static readonly Func<HashAlgorithm> CreateSha256;
    public static readonly Func<CipherMode, SymmetricAlgorithm> CreateAes;

    static CryptoUtils()
    {
      try
      {
        // The native result for one zero byte is compared with a fixed expected value, and a
        // mismatch selects the managed implementation just like an exception does.
        if (Crc32Native.Compute(new byte[1], 0, 1) == 0xD202EF8D)
        {
          CreateCrc32 = () => new Crc32Native();
          ToCrc32 = Crc32Native.Compute;
          logger.Trace("Using native CRC-32 functions");
        }
        else
        {
          CreateCrc32 = () => new Crc32Managed();
          ToCrc32 = Crc32Managed.Compute;
          logger.Debug("Using managed CRC-32 functions");
        }
      }
      catch (SystemException)
      {
        CreateCrc32 = () => new Crc32Managed();
        ToCrc32 = Crc32Managed.Compute;
        logger.Debug("Using managed CRC-32 functions");
      }

      try
      {
        // If constructing the OpenSSL object throws, the shared instance and the factory both
        // switch to the .NET provider together.
        SharedMd5 = new OpenSSL.EvpMd5();
        CreateMd5 = () => new OpenSSL.EvpMd5();
        logger.Trace("Using native OpenSSL MD-5 functions");
      }
      catch (SystemException systemException)
      {
        SharedMd5 = new MD5CryptoServiceProvider();
        CreateMd5 = () => new MD5CryptoServiceProvider();
        logger.Debug(systemException, "Using .Net MD-5 functions");
      }

      try
      {
        SharedSha1 = new OpenSSL.EvpSha1();
        CreateSha1 = () => new OpenSSL.EvpSha1();
        logger.Trace("Using native OpenSSL SHA-1 functions");
      }
      catch (Exception)
      {
        // Two fallback levels: the CryptoServiceProvider class is tried first, then the fully
        // managed class if that constructor also throws.
        try
        {
          SharedSha1 = new SHA1CryptoServiceProvider();
          CreateSha1 = () => new SHA1CryptoServiceProvider();
          logger.Debug("Using .Net CryptoSP SHA-1 functions");
        }
        catch (SystemException systemException)
        {
          SharedSha1 = new SHA1Managed();
          CreateSha1 = () => new SHA1Managed();
          logger.Debug(systemException, "Using .Net managed SHA-1 functions");
        }
      }

      try
      {
        SharedSha256 = new OpenSSL.EvpSha256();
        CreateSha256 = () => new OpenSSL.EvpSha256();
        logger.Trace("Using native OpenSSL SHA-256 functions");
      }
      catch (Exception)
      {
        try
        {
          SharedSha256 = new SHA256CryptoServiceProvider();
          CreateSha256 = () => new SHA256CryptoServiceProvider();
          logger.Debug("Using .Net CryptoSP SHA-256 functions");
        }
        catch (SystemException systemException)
        {
          SharedSha256 = new SHA256Managed();
          CreateSha256 = () => new SHA256Managed();
          logger.Debug(systemException, "Using .Net managed SHA-256 functions");
        }
      }

      try
      {
        // Creating an encryptor and a CryptoStream makes a native AES failure show up here, during
        // type initialization, instead of on first real use.
        using (OpenSSL.EvpAes aes = new OpenSSL.EvpAes(CipherMode.CBC))
        {
          using (ICryptoTransform encryptor = aes.CreateEncryptor())
          {
            new CryptoStream(new MemoryStream(), encryptor, CryptoStreamMode.Write).Dispose();
          }
        }

        CreateAes = cipherMode => new OpenSSL.EvpAes(cipherMode);
        logger.Trace("Using native OpenSSL AES-256 functions");
      }
      catch (Exception)
      {
        try
        {
          // This instance exists only to check that the provider can be constructed before the
          // factory is committed to it.
          using (new AesCryptoServiceProvider()) { }

          CreateAes = cipherMode => new AesCryptoServiceProvider
          {
            Mode = cipherMode
          };
          logger.Debug("Using .Net CryptoSP AES functions");
        }
        catch (SystemException systemException)
        {
          CreateAes = cipherMode => new AesManaged
          {
            Mode = cipherMode
          };
          logger.Debug(systemException, "Using .Net managed AES functions");
        }
      }
    }

    /// <summary>
    /// Null and empty keys both raise ArgumentNullException, while a key whose bytes are all zero
    /// raises ArgumentException. For example, {0,0,0} is rejected, and {0,1} passes as soon as the
    /// loop reaches the second byte.
    /// </summary>
    public static void ValidateKey(byte[] key)
    {
      if (key == null || key.Length == 0)
      {
        throw new ArgumentNullException(nameof(key), Properties.Resources.A_non_null_and_non_empty_encryption_key_is_required);
      }

      bool zeroed = true;

      for (int i = 0; i < key.Length; i++)
      {
        if (key[i] != 0)
        {
          zeroed = false;
          break;
        }
      }

      if (zeroed)
      {
        throw new ArgumentException(Properties.Resources.A_non_zero_encryption_key_is_required, nameof(key));
      }
    }

    /// <summary>
    /// Returns a value from 1 to blockSizeInBytes and never 0. With block 16, length 20 gives 20 %
    /// 16 = 4 and so 12 bytes, while length 32 gives 0 and so a full 16-byte block.
    /// </summary>
    public static byte CalcPaddingBytesRequired(int blockSizeInBytes, long length)
    {
      long unusedBytes = length % blockSizeInBytes;

      // Check if a full padding block is required to ensure that
      // at least one byte of padding is written to the stream.

      if (unusedBytes != 0)
      {
        return (byte)(blockSizeInBytes - unusedBytes);
      }
      else
      {
        return (byte)blockSizeInBytes;
      }
    }

    public static long CalcOutputSize(CipherMode cipherMode, int blockSizeInBytes, long dataSize)
    {
      switch (cipherMode)
      {
        case CipherMode.CBC:
          // CBC adds one extra block on top of the data and padding. With block 16 and data 20,
          // the size is 16 + 20 + 12 = 48, and the ECB branch gives 20 + 12 = 32.
          return blockSizeInBytes + dataSize + CalcPaddingBytesRequired(blockSizeInBytes, dataSize);

        case CipherMode.ECB:
          return dataSize + CalcPaddingBytesRequired(blockSizeInBytes, dataSize);

        default:
          throw new ArgumentOutOfRangeException(nameof(cipherMode), Properties.Resources.Only_CBC_and_ECB_ciphers_are_supported);
      }
    }

    public static byte[] CalcTransportKey(this Guid accountGuid, DateTime backupDate, byte[] dataKey)
    {
      long timestampUnix = Dates.ToUnix(backupDate);

      // Sized exactly for the 16-byte GUID, the 8-byte Unix timestamp and the data key, so the
      // stream over it fills the array with no spare bytes.
      byte[] buffer = new byte[16 + sizeof(long) + dataKey.Length];
      byte[] transportKey;

      using (MemoryStream memoryStream = new MemoryStream(buffer))
      {
        // Sets the stream's length to zero so the writes start at the beginning of the
        // preallocated array.
        memoryStream.SetLength(0);
        memoryStream.WriteGuid(accountGuid);
        memoryStream.WriteInt64(timestampUnix);
        memoryStream.Write(dataKey);
      }

      transportKey = buffer.ToSHA256Hash();

      // Clears the concatenated key material from the buffer once the hash has been taken. The
      // returned hash is a separate array.
      buffer.FillWithZeroes();

      return transportKey;
    }
  }
}
