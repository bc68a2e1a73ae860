using System;
using System.Security.Cryptography;

namespace Renvinex.Utilities.Cryptography
{
    /// <summary>
    /// Provides a cryptographically strong random number generator.
    /// </summary>
    public class SecureRandom
    {
        private readonly RNGCryptoServiceProvider _provider;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureRandom"/> class.
        /// </summary>
        public SecureRandom()
        {
            _provider = new RNGCryptoServiceProvider();
        }

        /// <summary>
        /// Generates a cryptographically strong random number between min and max values.
        /// </summary>
        /// <param name="minValue">The lower bound.</param>
        /// <param name="maxExclusiveValue">The upper bound which will never be the value returned.
        /// There is no reason for you to select a value beyond this value. It will never be returned!</param>
        /// <returns>Generate a cryptographically strong random number</returns>
        /// <exception cref="ArgumentOutOfRangeException">If invalid parameters have been provided.</exception>
        public int Next(int minValue, int maxExclusiveValue)
        {
            if (minValue >= maxExclusiveValue)
            {
                throw new ArgumentOutOfRangeException(nameof(minValue), "minValue must be lower than maxExclusiveValue");
            }

            // u-int is between 0 and 4,294,967,295

            // cast to long to avoid overflow
            long diff = (long)maxExclusiveValue - minValue;

            // we need to be as inclusive as possible
            long upperBound = UInt32.MaxValue / diff * diff;

            uint random;

            do
            {
                random = GetRandomUInt();
            }
            while (random >= upperBound);

            return (int)(minValue + random % diff);
        }

        private uint GetRandomUInt()
        {
            byte[] randomBytes = GenerateRandomBytes(sizeof(uint));

            return BitConverter.ToUInt32(randomBytes, 0);
        }

        private byte[] GenerateRandomBytes(int bytesNumber)
        {
            byte[] buffer = new byte[bytesNumber];

            _provider.GetBytes(buffer);

            return buffer;
        }
    }
}
