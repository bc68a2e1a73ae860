using System;
using System.Security.Cryptography;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Cryptography.OpenSSL
{
    /// <summary>
    /// Represents an instance of an AES_GCM EVP cipher.
    /// </summary>
    public sealed class EvpAesGcm : EvpCipher
    {
        private static readonly IntPtr CachedCipher = Native.Methods.EVP_aes_256_gcm();

        /// <summary>
        /// The size in bytes that a valid IV must be.
        /// </summary>
        public const int IV_SIZE = 12;

        /// <summary>
        /// The size in bytes that the authentication tag must be.
        /// </summary>
        public const int TAG_SIZE = 16;

        /// <summary>
        /// Initialises a new instance of AES in GCM mode.
        /// </summary>
        public EvpAesGcm()
            : base(
                  CachedCipher,
                  CipherMode.CTS, // Meaningless since padding is always disabled in GCM
                  256,
                  8) // Meaningless in GCM - value is just for BlockSize property
        {
            PaddingValue = PaddingMode.None;
        }

        /// <inheritdoc />
        public override EvpCipher Clone()
        {
            return new EvpAesGcm();
        }

        /// <summary>
        /// Encrypts the specified plain text buffer to a cipher text buffer using a 256-bit AES key and initialisation vector in GCM mode.
        /// </summary>
        /// <param name="key">The AES key.</param>
        /// <param name="iv">The IV.</param>
        /// <param name="ivOffset">The offset to start reading the IV from.</param>
        /// <param name="plainText">The input buffer containing the text to be encrypted.</param>
        /// <param name="plainTextOffset">The offset to start reading from.</param>
        /// <param name="textLength">The number of bytes to be encrypted.</param>
        /// <param name="cipherText">The output buffer that will contain the encrypted bytes.</param>
        /// <param name="cipherTextOffset">The offset to start writing into.</param>
        /// <param name="tag">The buffer that will contain the authentication tag.</param>
        /// <param name="tagOffset">The offset to start writing the authentication tag into.</param>
        public static void Encrypt(byte[] key, byte[] iv, int ivOffset, byte[] plainText, int plainTextOffset,
            int textLength, byte[] cipherText, int cipherTextOffset, byte[] tag, int tagOffset)
        {
            // Verify all parameters
            CryptoUtils.ValidateKey(key);
            WrapperStream.VerifyBufferParameters(key, 0, 32);
            WrapperStream.VerifyBufferParameters(iv, ivOffset, IV_SIZE);
            WrapperStream.VerifyBufferParameters(tag, tagOffset, TAG_SIZE);

            if (textLength != 0)
            {
                WrapperStream.VerifyBufferParameters(plainText, plainTextOffset, textLength);
                WrapperStream.VerifyBufferParameters(cipherText, cipherTextOffset, textLength);
            }

            // Execute the encryption
            using (var transform = new EvpCipherTransform(CachedCipher, true, 1, 1, key, 0, iv, ivOffset))
            {
                var cipherBuffer = cipherText;
                var cipherTextSize = transform.Finalize(plainText, plainTextOffset, textLength, ref cipherBuffer, cipherTextOffset);

                if (cipherTextSize != textLength)
                {
                    Native.ThrowOnOpenSslError();
                }

                transform.GetTag(tag, tagOffset, TAG_SIZE);
            }
        }

        /// <summary>
        /// Decrypts the specified cipher text buffer to a plain text buffer using a 256-bit AES key and initialisation vector in GCM mode.
        /// </summary>
        /// <param name="key">The AES key.</param>
        /// <param name="iv">The IV.</param>
        /// <param name="ivOffset">The offset to start reading the IV from.</param>
        /// <param name="tag">The buffer containing the authentication tag.</param>
        /// <param name="tagOffset">The offset to start reading the authentication tag from.</param>
        /// <param name="cipherText">The input buffer containing the text to be decrypted.</param>
        /// <param name="cipherTextOffset">The offset to start reading from.</param>
        /// <param name="textLength">The number of bytes to be decrypted.</param>
        /// <param name="plainText">The output buffer that will contain the decrypted bytes.</param>
        /// <param name="plainTextOffset">The offset to start writing into.</param>
        public static void Decrypt(byte[] key, byte[] iv, int ivOffset, byte[] tag, int tagOffset,
            byte[] cipherText, int cipherTextOffset, int textLength, byte[] plainText, int plainTextOffset)
        {
            // Verify all parameters
            CryptoUtils.ValidateKey(key);
            WrapperStream.VerifyBufferParameters(key, 0, 32);
            WrapperStream.VerifyBufferParameters(iv, ivOffset, IV_SIZE);
            WrapperStream.VerifyBufferParameters(tag, tagOffset, TAG_SIZE);
            WrapperStream.VerifyBufferParameters(cipherText, cipherTextOffset, textLength);
            WrapperStream.VerifyBufferParameters(plainText, plainTextOffset, textLength);

            // Execute the decryption
            using (var transform = new EvpCipherTransform(CachedCipher, false, 1, 1, key, 0, iv, ivOffset))
            {
                transform.SetTag(tag, tagOffset, TAG_SIZE);

                var plainBuffer = plainText;
                var plainTextSize = transform.Finalize(cipherText, cipherTextOffset, textLength, ref plainBuffer, plainTextOffset);

                if (plainTextSize != textLength)
                {
                    Native.ThrowOnOpenSslError();
                }
            }
        }
    }
}
