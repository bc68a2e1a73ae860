using System;
using System.Security.Cryptography;
using Renvinex.Utilities.Properties;

namespace Renvinex.Utilities.Cryptography.OpenSSL
{
    /// <summary>
    /// Represents a customisable instance of an EVP cipher.
    /// </summary>
    public abstract class EvpCipher : SymmetricAlgorithm
    {
        /// <summary>
        /// Clones an instance of a given cipher.
        /// </summary>
        /// <returns>The cloned instance of the cipher.</returns>
        public abstract EvpCipher Clone();

        private readonly IntPtr _cipher;

        /// <summary>
        /// Initialises a new instance of an EVP cipher.
        /// </summary>
        /// <param name="cipher">A pointer to a native instance of an EVP cipher. Must not be null.</param>
        /// <param name="cipherMode">The mode of the cipher.</param>
        /// <param name="keySizeInBits">The required key size of this cipher in bits.</param>
        /// <param name="blockSizeInBits">The size of the cipher block in bits.</param>
        protected EvpCipher(IntPtr cipher, CipherMode cipherMode, int keySizeInBits, int blockSizeInBits)
        {
            // This must not be null, but we can't verify here because subclasses must have this as their first operation.
            _cipher = cipher;

            ModeValue = cipherMode;
            KeySizeValue = keySizeInBits;
            BlockSizeValue = blockSizeInBits;
            FeedbackSizeValue = 8;
            LegalKeySizesValue = new[] { new KeySizes(KeySizeValue, KeySizeValue, 0) };
            LegalBlockSizesValue = new[] { new KeySizes(BlockSizeValue, BlockSizeValue, 0) };
            PaddingValue = PaddingMode.PKCS7;
        }

        /// <summary>
        /// Creates a crypto transform for this instance of an EVP cipher.
        /// </summary>
        /// <param name="key">The 256-bit key to use for encryption or decryption.</param>
        /// <param name="iv">The initialisation vector needed for CBC mode. May be <see langword="null"/>.</param>
        /// <param name="encrypt"><see langword="true"/> for encryption, <see langword="false"/> for decryption.</param>
        public EvpCipherTransform CreateTransform(byte[] key, byte[] iv, bool encrypt)
        {
            CryptoUtils.ValidateKey(key);

            int blockSizeInBytes = BlockSizeValue / 8;

            int minBufferSize = blockSizeInBytes;

            return new EvpCipherTransform(
                _cipher, encrypt, blockSizeInBytes, minBufferSize, key,
                iv, !(Padding == PaddingMode.None));
        }

        /// <inheritdoc />
        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return CreateTransform(rgbKey, rgbIV, true);
        }

        /// <inheritdoc />
        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return CreateTransform(rgbKey, rgbIV, false);
        }

        /// <inheritdoc/>
        public override void GenerateKey()
        {
            KeyValue = new byte[KeySizeValue / 8].FillWithRandomData();
        }

        /// <inheritdoc />
        public override void GenerateIV()
        {
            IVValue = new byte[BlockSizeValue / 8].FillWithRandomData();
        }

        /// <inheritdoc />
        public override int KeySize
        {
            get => KeySizeValue;
            set
            {
                if (KeySizeValue != value)
                {
                    throw new InvalidOperationException("KeySize cannot be changed after construction");
                }
            }
        }

        /// <inheritdoc />
        public override int BlockSize
        {
            get => BlockSizeValue;
            set
            {
                if (BlockSizeValue != value)
                {
                    throw new InvalidOperationException("BlockSize cannot be changed after construction");
                }
            }
        }

        /// <inheritdoc />
        public override CipherMode Mode
        {
            get => ModeValue;
            set
            {
                if (ModeValue != value)
                {
                    throw new InvalidOperationException("CipherMode cannot be changed after construction");
                }
            }
        }

        /// <inheritdoc />
        public override PaddingMode Padding
        {
            get => PaddingValue;
            set
            {
                if (value != PaddingMode.None && value != PaddingMode.PKCS7)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), Resources.Only_None_and_PKCS7_padding_is_supported);
                }

                PaddingValue = value;
            }
        }

        /// <summary>
        /// Checks if the specified cipher mode requires an initialisation vector.
        /// </summary>
        /// <param name="cipherMode">The cipher mode to check.</param>
        /// <returns><see langword="true"/> if the specified mode requires an initialisation vector (CBC).</returns>
        protected static bool IsCbc(CipherMode cipherMode)
        {
            switch (cipherMode)
            {
                case CipherMode.CBC:
                    return true;
                case CipherMode.ECB:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException(nameof(cipherMode));
            }
        }
    }
}
