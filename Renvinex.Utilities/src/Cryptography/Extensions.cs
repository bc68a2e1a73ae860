using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography.Blowfish;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Validation;

namespace Renvinex.Utilities.Cryptography
{
    /// <summary>
    /// Extension methods and static utilities relating to cryptography (including hashing and checksums) and secure storage of data in memory
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// One shared generator serves every random fill in this class, including IVs, nonces and
        /// the in-memory protection key.
        /// </summary>
        private static readonly RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
        /// <summary>
        /// Made once per load of the class, so anything passed through Protect can only be reversed
        /// by Unprotect in the same process.
        /// </summary>
        private static readonly byte[] protectedMemoryKey = FillWithRandomData(new byte[32]);

        /// <summary>
        /// Fills the array with the given value
        /// </summary>
        /// <param name="bytes">the array to fill</param>
        /// <param name="value">the value to set each element to</param>
        /// <returns>the array, for convenience</returns>
        public static byte[] FillWith(this byte[] bytes, byte value)
        {
            return FillWith(bytes, value, 0, bytes.Length);
        }

        /// <summary>
        /// Fills the given range within the array with the given value
        /// </summary>
        /// <param name="bytes">the array to fill</param>
        /// <param name="value">the value to set each element to</param>
        /// <param name="offset">the index of the first element to set</param>
        /// <param name="count">the number of elements to set</param>
        /// <returns>the array, for convenience</returns>
        public static byte[] FillWith(this byte[] bytes, byte value, int offset, int count)
        {
            // No bounds check is made here; an offset or count past the end of the array throws
            // IndexOutOfRangeException only after the earlier elements have been written.
            for (int i = offset; i < (offset + count); i++)
            {
                bytes[i] = value;
            }

            return bytes;
        }

        /// <summary>
        /// Fills the array with zeroes.  This method exists for semantic differentiation from <see cref="FillWith(byte[],byte)"/>.
        /// </summary>
        /// <param name="bytes">the array to fill</param>
        /// <returns>the array, for convenience</returns>
        public static byte[] FillWithZeroes(this byte[] bytes)
        {
            Array.Clear(bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Fills the array with repeated number sequences.  Each element of the array will have valid values from 0x30 - 0x39, ascending up to a maximum offset of 9 from the previous element's value.
        /// </summary>
        /// <param name="bytes">the array to fill</param>
        /// <returns>the array, for convenience</returns>
        public static byte[] FillWith123(this byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                int asciiValueOfZero = 48;
                // The digits repeat every ten bytes, so a 12-byte array becomes "012345678901".
                int value = ((i % 10) + asciiValueOfZero);
                bytes[i] = (byte) value;
            }

            return bytes;
        }

        /// <summary>
        /// Fills the array with cryptographically strong random bytes
        /// </summary>
        /// <param name="bytes">the array to fill</param>
        /// <returns>the array, for convenience</returns>
        public static byte[] FillWithRandomData(this byte[] bytes)
        {
            rng.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Performs a reverseable bitwise xor operation on each byte in the array.  The XOR value should be more than 227 to provide reasonable little confidence measure against common viruses.
        /// </summary>
        /// <param name="bytes">the array to perform the byte-wise XOR operation on</param>
        /// <param name="xorValue">The value to XOR with</param>
        /// <returns>Incidentally, it returns the same array it was given, for semantic convenience</returns>
        public static byte[] CryptXor(this byte[] bytes, byte xorValue)
        {
            // XOR with zero leaves every byte unchanged, so that case skips the loop.
            if (xorValue != 0)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = (byte) (bytes[i] ^ xorValue);
                }
            }

            return bytes;
        }

        /// <summary>
        /// Encrypts the array with a randomly generated key held in memory.  Because the key is randomly generated every time the library is loaded, the bytes cannot be decrypted by anything except that same loaded library instance.
        /// </summary>
        /// <param name="bytes">the array to protect</param>
        /// <returns>The protected array</returns>
        public static byte[] Protect(this byte[] bytes)
        {
            // The result is a new array holding a 16-byte IV followed by the PKCS7-padded
            // ciphertext; the input array itself is not changed.
            return bytes.EncryptWithAesCBC(protectedMemoryKey);
        }

        /// <summary>
        /// Decrypts the array
        /// </summary>
        /// <param name="bytes">the array to unprotect</param>
        /// <returns>The unprotected array</returns>
        public static byte[] Unprotect(this byte[] bytes)
        {
            return bytes.DecryptWithAesCBC(protectedMemoryKey);
        }
        
        /// <summary>
        /// Creates a SecureString from the array, encrypting the array in place with the in-memory protection key afterwards
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static SecureString ToSecureString(this byte[] bytes)
        {
            return bytes.ToSecureString(true);
        }

        /// <summary>
        /// Creates a SecureString from the array
        /// </summary>
        /// <param name="bytes">the array to convert</param>
        /// <param name="protectBytesAfterwards">whether to encrypt the array in place with the in-memory protection key afterwards</param>
        /// <returns></returns>
        public static SecureString ToSecureString(this byte[] bytes, bool protectBytesAfterwards)
        {
            if (protectBytesAfterwards)
            {
                // The length is checked before the SecureString is built, so a rejected array
                // leaves nothing half-done.
                if (bytes.Length < 16 || bytes.Length % 16 > 0)
                {
                    throw new ArgumentException("bytes can only be protected if its length is a multiple of 16, and at least 16", "bytes");
                }
            }
            
            SecureString secureString = new SecureString();
            foreach (byte b in bytes)
            {
                // Each byte becomes one char with the same code (0 to 255); no text decoding is
                // applied.
                secureString.AppendChar((char) b);
            }

            secureString.MakeReadOnly();

            if (protectBytesAfterwards)
            {
                // The array is encrypted block by block with the in-memory key, so the result has
                // the same length and is written back over the caller's plaintext.
                byte[] protectedBytes = bytes.EncryptWithAes(protectedMemoryKey, CipherMode.ECB, PaddingMode.None);
                Buffer.BlockCopy(protectedBytes, 0, bytes, 0, bytes.Length);
            }

            return secureString;
        }

        /// <summary>
        /// Calculates a SHA-1 hash for the array
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] ToSHA1Hash(this byte[] bytes)
        {
            byte[] hash = new byte[20];
            // SHA-1 output is 20 bytes, which is why the buffer has that size.
            EvpSha1.ComputeHashStatic(bytes, 0, bytes.Length, hash, 0);
            return hash;
        }
        
        /// <summary>
        /// Calculates a SHA-256 hash for the array
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] ToSHA256Hash(this byte[] bytes)
        {
            byte[] hash = new byte[32];
            EvpSha256.ComputeHashStatic(bytes, 0, bytes.Length, hash, 0);
            return hash;
        }

        /// <summary>
        /// Calculates a SHA-256 hash for the given segment of the array
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] ToSHA256Hash(this byte[] bytes, int offset, int count)
        {
            byte[] hash = new byte[32];
            EvpSha256.ComputeHashStatic(bytes, offset, count, hash, 0);
            return hash;
        }

        /// <summary>
        /// Calculates an MD5 hash for the array
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] ToMD5Hash(this byte[] bytes)
        {
            byte[] hash = new byte[16];
            EvpMd5.ComputeHashStatic(bytes, 0, bytes.Length, hash, 0);
            return hash;
        }
        
        /// <summary>
        /// Calculates an MD5 hash for the given segment of the array
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] ToMD5Hash(this byte[] bytes, int offset, int count)
        {
            byte[] hash = new byte[16];
            EvpMd5.ComputeHashStatic(bytes, offset, count, hash, 0);
            return hash;
        }

        /// <summary>
        /// Computes a CRC32 checksum for the entire array
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static uint ToCrc(this byte[] bytes)
        {
            return ToCrc(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Computes a CRC32 checksum for the given segment of the array
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static uint ToCrc(this byte[] bytes, int offset, int count)
        {
            return CryptoUtils.ToCrc32(bytes, offset, count);
        }
        
        /// <summary>
        /// Encrypts the array, returning a new byte array with the result
        /// </summary>
        /// <param name="bytes">the array to encrypt</param>
        /// <param name="key">the key to use for encryption</param>
        /// <returns>The encrypted array</returns>
        public static byte[] EncryptWithBlowfishCBC(this byte[] bytes, byte[] key)
        {
            return bytes.EncryptWithBlowfish(key, CipherMode.CBC);
        }

        public static byte[] EncryptWithBlowfish(this byte[] bytes, byte[] key, CipherMode cipherMode)
        {
            CryptoUtils.ValidateKey(key);

            // In CBC mode the output holds an 8-byte IV ahead of the ciphertext, so the size comes
            // from the mode and the input length.
            byte[] destination = new byte[BlowfishStream.CalcOutputSize(cipherMode, bytes.Length)];

            switch (cipherMode)
            {
                case CipherMode.CBC:
                {
                    // The whole destination is filled with random data, but only its first 8 bytes
                    // are used as the IV; the rest is overwritten below.
                    rng.GetBytes(destination);

                    var blowfishCbc = new BlowfishCBC(key, 0, key.Length);
                    blowfishCbc.SetIV(destination, 0);

                    // bytes encrypted:
                    int bytesEncrypted = blowfishCbc.Encrypt(bytes, 0, destination, 8, bytes.Length);
                    byte numberOfPadBytesRequired = BlowfishStream.CalcPaddingBytesRequired(bytes.Length);
                    int destinationIndex = 8 + bytesEncrypted;

                    if (bytesEncrypted < bytes.Length)
                    {
                        // The leftover tail is copied straight after the encrypted blocks so that
                        // it can be padded and encrypted as the last block.
                        Buffer.BlockCopy(bytes, bytesEncrypted, destination, destinationIndex, bytes.Length - bytesEncrypted);
                    }

                    // Every pad byte holds the number of pad bytes. For a 13-byte input the 3 pad
                    // bytes are each 3, which RemovePadding reads back. This places the padding
                    // after the IV, at offset 8 plus the input length.
                    FillWith(destination, numberOfPadBytesRequired, 8 + bytes.Length, numberOfPadBytesRequired);
                    // The final 8-byte block, made of the tail plus padding, is encrypted in place
                    // and chained from the previous block.
                    blowfishCbc.Encrypt(destination, destinationIndex, destination, destinationIndex, 8);

                    blowfishCbc.Invalidate();
                    break;
                }

                case CipherMode.ECB:
                {
                    var blowfishEcb = new BlowfishECB(key, 0, key.Length);
                    int bytesEncrypted = blowfishEcb.Encrypt(bytes, 0, destination, 0, bytes.Length);
                    byte numberOfPadBytesRequired = BlowfishStream.CalcPaddingBytesRequired(bytes.Length);

                    if (bytesEncrypted < bytes.Length)
                    {
                        // Unlike CBC, ECB has no IV prefix, so the tail and padding start at
                        // offset bytesEncrypted.
                        Buffer.BlockCopy(bytes, bytesEncrypted, destination, bytesEncrypted, bytes.Length-bytesEncrypted);
                    }

                    FillWith(destination, numberOfPadBytesRequired, bytes.Length, numberOfPadBytesRequired);
                    blowfishEcb.Encrypt(destination, bytesEncrypted, destination, bytesEncrypted, 8);

                    blowfishEcb.Invalidate();
                    break;
                }

                default:
                    throw new ArgumentOutOfRangeException("cipherMode", Resources.Only_CBC_and_ECB_ciphers_are_supported);
            }
            return destination;
        }

        /// <summary>
        /// Decrypts the array, returning a new byte array with the result
        /// </summary>
        /// <param name="bytes">the array to decrypt</param>
        /// <param name="key">the key to use for decryption</param>
        /// <returns>The decrypted array</returns>
        public static byte[] DecryptWithBlowfishCBC(this byte[] bytes, byte[] key)
        {
            return bytes.DecryptWithBlowfish(key, CipherMode.CBC);
        }

        public static byte[] DecryptWithBlowfish(this byte[] bytes, byte[] key, CipherMode cipherMode)
        {
            CryptoUtils.ValidateKey(key);

            switch (cipherMode)
            {
                case CipherMode.CBC:
                {
                    // The first 8 bytes are the IV, so the plaintext can be at most the input
                    // length minus 8.
                    var destination = new byte[bytes.Length - 8];
                    var blowfishCbc = new BlowfishCBC(key, 0, key.Length);
                    // The IV is taken from the first 8 bytes of the ciphertext, as written by
                    // EncryptWithBlowfish.
                    blowfishCbc.SetIV(bytes, 0);
                    blowfishCbc.Decrypt(bytes, 8, destination, 0, bytes.Length - 8);
                    blowfishCbc.Invalidate();
                    // Padding is removed only after the key material is invalidated.
                    RemovePadding(ref destination);
                    return destination;
                }

                case CipherMode.ECB:
                {
                    var destination = new byte[bytes.Length];
                    var blowfishEcb = new BlowfishECB(key, 0, key.Length);
                    blowfishEcb.Decrypt(bytes, 0, destination, 0, bytes.Length);
                    blowfishEcb.Invalidate();
                    RemovePadding(ref destination);
                    return destination;
                }

                default:
                    throw new ArgumentOutOfRangeException("cipherMode", Resources.Only_CBC_and_ECB_ciphers_are_supported);
            }
        }

        public static byte[] ToAesKey(this byte[] key, int keySize = 256)
        {
            CryptoUtils.ValidateKey(key);

            // keySize is in bits, so the default of 256 needs 32 bytes.
            int requiredKeyLength = keySize/8;

            // If the key is smaller than it should be, we repeat it until the required length is reached.
            if (key.Length < requiredKeyLength)
            {
                byte[] result = new byte[requiredKeyLength];

                // A short key is repeated to fill the needed length. For example, a 12-byte key
                // with a 32-byte target is copied at offsets 0, 12 and 24, and the last copy is
                // cut to 8 bytes.
                for (int index = 0; index < requiredKeyLength; index += key.Length)
                {
                    Buffer.BlockCopy(key, 0, result, index, Math.Min(key.Length, requiredKeyLength - index));
                }

                return result;
            }

            // A key longer than needed is cut down to its first requiredKeyLength bytes.
            return key.Range(0, requiredKeyLength);
        }


        public static string EncryptWithAesCBC(this string text, string key)
        {
            // The string key is hashed with SHA-256 so that a passphrase of any length gives the
            // 32 bytes that AES-256 needs.
            return Conversion.ToBase64(
                text.ToUtf8().EncryptWithAesCBC(key.ToUtf8().ToSHA256Hash()), Base64FormattingOptions.None);
        }

        public static string DecryptWithAesCBC(this string text, string key)
        {
            return Conversion.FromUtf8(
                text.FromBase64().DecryptWithAesCBC(key.ToUtf8().ToSHA256Hash()));
        }

        public static byte[] EncryptWithAesCBC(this byte[] bytes, byte[] key)
        {
            return bytes.EncryptWithAes(key, CipherMode.CBC, PaddingMode.PKCS7);
        }

        public static byte[] EncryptWithAes(this byte[] bytes, byte[] key, CipherMode cipherMode, PaddingMode paddingMode)
        {
            // Only 16-byte and 32-byte keys are accepted here; ToAesKey can build one of these
            // sizes from any key.
            if (key.Length != 32 && key.Length != 16) throw new ArgumentException("Incorrect key length", "key");

            using (SymmetricAlgorithm aes = CryptoUtils.CreateAes(cipherMode))
            {
                aes.Padding = paddingMode;
                
                switch (cipherMode) {
                    case CipherMode.CBC:
                    {
                        var iv = FillWithRandomData(new byte[aes.BlockSize/8]);
                        using (ICryptoTransform transform = aes.CreateEncryptor(key, iv))
                        {
                            // A fresh random IV is put in front of the ciphertext, and the decrypt
                            // path reads it back from there.
                            return iv.Append(transform.TransformFinalBlock(bytes, 0, bytes.Length));
                        }
                    }
                    case CipherMode.ECB:
                    {
                        using (ICryptoTransform transform = aes.CreateEncryptor(key, null))
                        {
                            return transform.TransformFinalBlock(bytes, 0, bytes.Length);
                        }
                    }
                    default:
                        throw new ArgumentOutOfRangeException("cipherMode", Resources.Only_CBC_and_ECB_ciphers_are_supported);
                }
            }
        }
        
        public static int EncryptWithAes(this byte[] bytes, int inputOffset, int inputCount, byte[] key, CipherMode cipherMode, PaddingMode paddingMode, ref byte[] outputBuffer, int outputOffset)
        {
            using (EvpAes aes = (EvpAes) CryptoUtils.CreateAes(cipherMode))
            {
                int blockSizeInBytes = aes.BlockSize/8;
                // One more block is added on top of the computed size to leave room for the CBC IV
                // prefix.
                int minOutputSize = (int) CryptoUtils.CalcOutputSize(cipherMode, blockSizeInBytes, inputCount) + blockSizeInBytes;

                if (outputBuffer == null || outputBuffer.Length < outputOffset + minOutputSize)
                {
                    // The caller's buffer grows only when it is too small; a larger buffer is kept
                    // as it is.
                    Array.Resize(ref outputBuffer, outputOffset + minOutputSize);
                }

                int additionalData = 0;
                byte[] iv = null;
                
                switch (cipherMode)
                {
                    case CipherMode.CBC:
                    {
                        additionalData = blockSizeInBytes;
                        iv = FillWithRandomData(new byte[additionalData]);
                        Buffer.BlockCopy(iv, 0, outputBuffer, outputOffset, additionalData);
                        // The IV goes at the caller's offset and the ciphertext follows it. The
                        // returned count includes the IV length through additionalData.
                        outputOffset += additionalData;
                        break;
                    }

                    case CipherMode.ECB:
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("cipherMode", Resources.Only_CBC_and_ECB_ciphers_are_supported);
                }

                aes.Padding = paddingMode;

                using (EvpCipherTransform cte = (EvpCipherTransform) aes.CreateEncryptor(key, iv))
                {
                    // The returned count is the number of bytes written, counted from the caller's
                    // original outputOffset.
                    return additionalData + cte.Finalize(bytes, inputOffset, inputCount, ref outputBuffer, outputOffset);
                }
            }
        }

        public static byte[] DecryptWithAesCBC(this byte[] bytes, byte[] key)
        {
            return bytes.DecryptWithAes(key, CipherMode.CBC, PaddingMode.PKCS7);
        }
        
        public static byte[] DecryptWithAes(this byte[] bytes, byte[] key, CipherMode cipherMode, PaddingMode paddingMode)
        {
            if (key.Length != 32 && key.Length != 16) throw new ArgumentException("Incorrect key length", "key");

            using (SymmetricAlgorithm aes = CryptoUtils.CreateAes(cipherMode))
            {
                aes.Padding = paddingMode;
                
                switch (cipherMode)
                {
                    case CipherMode.CBC:
                    {
                        byte[] iv = bytes.Range(0, aes.BlockSize/8);
                        using (ICryptoTransform transform = aes.CreateDecryptor(key, iv))
                        {
                            // The ciphertext starts right after the IV prefix.
                            return transform.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length);
                        }
                    }
                    case CipherMode.ECB:
                    {
                        using (ICryptoTransform transform = aes.CreateDecryptor(key, null))
                        {
                            return transform.TransformFinalBlock(bytes, 0, bytes.Length);
                        }
                    }
                    default:
                        throw new ArgumentOutOfRangeException("cipherMode", Resources.Only_CBC_and_ECB_ciphers_are_supported);
                }
            }
        }

        public static int DecryptWithAes(this byte[] bytes, int inputOffset, int inputCount, byte[] key, CipherMode cipherMode, PaddingMode paddingMode, ref byte[] outputBuffer, int outputOffset)
        {
            using (EvpAes aes = (EvpAes) CryptoUtils.CreateAes(cipherMode))
            {
                aes.Padding = paddingMode;

                switch (cipherMode) {
                    case CipherMode.CBC: {
                        int blockSizeInBytes = aes.BlockSize/8;
                        // When inputOffset is 0 the whole array is passed as the IV, and the
                        // cipher is assumed to read only its first block of it.
                        byte[] iv = inputOffset == 0 ? bytes : bytes.Range(inputOffset, blockSizeInBytes);

                        using (EvpCipherTransform dt = (EvpCipherTransform) aes.CreateDecryptor(key, iv)) {
                            // Both the offset and the count skip the IV block, so inputCount has
                            // to include the IV.
                            return dt.Finalize(bytes, inputOffset + blockSizeInBytes, inputCount - blockSizeInBytes, ref outputBuffer, outputOffset);
                        }
                    }

                    case CipherMode.ECB:
                    {
                        using (EvpCipherTransform dt = (EvpCipherTransform) aes.CreateDecryptor(key, null)) {
                            return dt.Finalize(bytes, inputOffset, inputCount, ref outputBuffer, outputOffset);
                        }
                    }

                    default:
                        throw new ArgumentOutOfRangeException("cipherMode", Resources.Only_CBC_and_ECB_ciphers_are_supported);
                }
            }
        }

        public static string EncryptWithAesGCM(this string text, string key)
        {
            return Conversion.ToBase64(
                text.ToUtf8().EncryptWithAesGCM(key.ToUtf8().ToSHA256Hash()), Base64FormattingOptions.None);
        }
        
        public static byte[] EncryptWithAesGCM(this byte[] bytes, byte[] key)
        {
            // The 28-byte header is laid out as a 12-byte random nonce at offset 0 and a 16-byte
            // tag at offset 12, which Encrypt writes. The ciphertext is appended after it.
            var resultBuffer = FillWithRandomData(new byte[28]);

            var encryptedBytes = new byte[bytes.Length];
            
            EvpAesGcm.Encrypt(key, resultBuffer, 0, bytes, 0, bytes.Length, encryptedBytes, 0, resultBuffer, 12);

            return resultBuffer.Append(encryptedBytes);
        }

        public static string DecryptWithAesGCM(this string text, string key)
        {
            return Conversion.FromUtf8(
                text.FromBase64().DecryptWithAesGCM(key.ToUtf8().ToSHA256Hash()));
        }

        public static byte[] DecryptWithAesGCM(this byte[] bytes, byte[] key)
        {
            // GCM adds no padding, so the plaintext length is the input length minus the 28-byte
            // header.
            var decryptedBytes = new byte[bytes.Length - 28];
            
            // The nonce is read at 0, the tag at 12 and the ciphertext at 28, matching what
            // EncryptWithAesGCM writes.
            EvpAesGcm.Decrypt(key, bytes, 0, bytes, 12, bytes, 28, decryptedBytes.Length, decryptedBytes, 0);

            return decryptedBytes;
        }

        /// <summary>
        /// Removes the padding added by an algorithm set to CipherMode.ECB or CipherMode.CBC
        /// </summary>
        /// <param name="paddedBytes">the bytes to remove the padding from</param>
        public static void RemovePadding(ref byte[] paddedBytes)
        {
            paddedBytes.Require("paddedBytes").NotNullOrEmpty();

            byte numberOfPaddingBytes = paddedBytes.LastItem();

            // Blowfish padding is always 1 to 8 bytes, so a last byte outside that range means the
            // key or data is wrong.
            if (numberOfPaddingBytes < 1 || numberOfPaddingBytes > 8)
            {
                throw new CryptographicException(Resources.Invalid_number_of_padding_bytes + numberOfPaddingBytes);
            }

            Array.Resize(ref paddedBytes, paddedBytes.Length - numberOfPaddingBytes);
        }

        #region Blowfish Streaming

        public static BlowfishStream EncryptWithBlowfishCBC(this Stream output, byte[] key)
        {
            return EncryptWithBlowfish(output, key, CipherMode.CBC);
        }

        public static BlowfishStream EncryptWithBlowfishCBC(this Stream output, byte[] key, bool leaveStreamOpen)
        {
            return EncryptWithBlowfish(output, key, CipherMode.CBC, leaveStreamOpen);
        }

        public static BlowfishStream EncryptWithBlowfish(this Stream output, byte[] key, CipherMode cipherMode)
        {
            return EncryptWithBlowfish(output, key, cipherMode, false);
        }

        public static BlowfishStream EncryptWithBlowfish(this Stream output, byte[] key, CipherMode cipherMode, bool leaveStreamOpen)
        {
            return new BlowfishStream(key, CryptoStreamMode.Write, cipherMode, output, leaveStreamOpen);
        }

        public static BlowfishStream DecryptWithBlowfishCBC(this Stream input, byte[] key)
        {
            return DecryptWithBlowfish(input, key, CipherMode.CBC, false);
        }

        public static BlowfishStream DecryptWithBlowfishCBC(this Stream input, byte[] key, bool leaveOpen)
        {
            return DecryptWithBlowfish(input, key, CipherMode.CBC, leaveOpen);
        }

        public static BlowfishStream DecryptWithBlowfish(this Stream input, byte[] key, CipherMode cipherMode,
            bool leaveStreamOpen = false)
        {
            return new BlowfishStream(key, CryptoStreamMode.Read, cipherMode, input, leaveStreamOpen);
        }

        #endregion

        #region AES Streaming

        public static WrapperStream EncryptWithAesCBC(this Stream output, byte[] key)
        {
            return output.EncryptWithAes(key, CipherMode.CBC, false);
        }

        public static WrapperStream EncryptWithAesCBC(this Stream output, byte[] key, bool leaveStreamOpen)
        {
            return output.EncryptWithAes(key, CipherMode.CBC, leaveStreamOpen);
        }

        public static WrapperStream EncryptWithAes(this Stream output, byte[] key, CipherMode cipherMode, bool leaveStreamOpen = false)
        {
            var algorithm = CryptoUtils.CreateAes(cipherMode);
            // The EVP stream is used when the created algorithm supports it; otherwise the
            // algorithm is disposed and AesStream takes over.
            if (algorithm is EvpCipher evp)
            {
                return new EvpCipherStream(evp, key, CryptoStreamMode.Write, output, leaveStreamOpen);
            }

            algorithm.Dispose();
            return new AesStream(key, CryptoStreamMode.Write, cipherMode, output, leaveStreamOpen);
        }

        public static WrapperStream DecryptWithAesCBC(this Stream input, byte[] key)
        {
            return input.DecryptWithAes(key, CipherMode.CBC, false);
        }

        public static WrapperStream DecryptWithAesCBC(this Stream input, byte[] key, bool leaveStreamOpen)
        {
            return input.DecryptWithAes(key, CipherMode.CBC, leaveStreamOpen);
        }

        public static WrapperStream DecryptWithAes(this Stream input, byte[] key, CipherMode cipherMode,
            bool leaveOpen = false)
        {
            var algorithm = CryptoUtils.CreateAes(cipherMode);
            if (algorithm is EvpCipher evp)
            {
                return new EvpCipherStream(evp, key, CryptoStreamMode.Read, input, leaveOpen);
            }

            algorithm.Dispose();
            return new AesStream(key, CryptoStreamMode.Read, cipherMode, input, leaveOpen);
        }

        #endregion

        public static void SignXmlDocument(this XmlDocument doc, System.Security.Cryptography.RSA key)
        {
            var signedXml = new SignedXml(doc);

            signedXml.SigningKey = key;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

            // An empty URI refers to the whole document, and the enveloped transform leaves the
            // Signature element out of what is signed.
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform(false));
            signedXml.AddReference(reference);

            signedXml.ComputeSignature();

            XmlElement xmlSignature = signedXml.GetXml();
            // The signature is appended as the last child of the root element, as an enveloped
            // signature requires.
            doc.DocumentElement.AppendChild(xmlSignature);
        }
    }
}
