using System;
using System.Security.Cryptography;

namespace Renvinex.Utilities.Cryptography.OpenSSL
{
    /// <summary>
    /// Represents an instance of a Blowfish EVP cipher.
    /// </summary>
    public sealed class EvpBlowfish : EvpCipher
    {
        /// <summary>
        /// Initialises a new instance of Blowfish in the specified mode.
        /// </summary>
        /// <param name="cipherMode">Either <see cref="CipherMode.CBC"/> or <see cref="CipherMode.ECB"/>.</param>
        public EvpBlowfish(CipherMode cipherMode)
            : base(
                  GetCipher(cipherMode),
                  cipherMode,
                  448,
                  64)
        {
        }

        private static IntPtr GetCipher(CipherMode cipherMode)
        {
            return IsCbc(cipherMode) ? Native.Methods.EVP_bf_cbc() : Native.Methods.EVP_bf_ecb();
        }

        /// <inheritdoc />
        public override EvpCipher Clone()
        {
            return new EvpBlowfish(ModeValue);
        }
    }
}
