using System;
using System.Security.Cryptography;

namespace Renvinex.Utilities.Cryptography.OpenSSL
{
    /// <summary>
    /// Represents an instance of an AES EVP cipher.
    /// </summary>
    public sealed class EvpAes : EvpCipher
    {
        /// <summary>
        /// Initialises a new instance of AES in the specified mode.
        /// </summary>
        /// <param name="cipherMode">Either <see cref="CipherMode.CBC"/> or <see cref="CipherMode.ECB"/>.</param>
        public EvpAes(CipherMode cipherMode)
            : base(
                  GetCipher(cipherMode),
                  cipherMode,
                  256,
                  128)
        {
        }

        private static IntPtr GetCipher(CipherMode cipherMode)
        {
            return IsCbc(cipherMode) ? Native.Methods.EVP_aes_256_cbc() : Native.Methods.EVP_aes_256_ecb();
        }

        /// <inheritdoc />
        public override EvpCipher Clone()
        {
            return new EvpAes(ModeValue);
        }
    }
}
