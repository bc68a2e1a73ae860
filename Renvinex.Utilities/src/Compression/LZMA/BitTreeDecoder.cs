namespace Renvinex.Utilities.Compression.LZMA
{
    /// <summary>
    /// Represents a variant of a encoder using a recursive tree to determine predictions.
    /// </summary>
    internal struct BitTreeDecoder
    {
        private readonly BitDecoder[] Models;
        private readonly int NumBitLevels;

        /// <summary>
        /// Initializes a new instance of the <see cref="BitTreeDecoder"/>.
        /// </summary>
        /// <param name="numBitLevels">The number of bit levels to use.</param>
        public BitTreeDecoder(int numBitLevels)
        {
            NumBitLevels = numBitLevels;
            Models = new BitDecoder[1 << numBitLevels];
        }

        /// <summary>
        /// Initializes all probability models to both 0 and 1 with even probability.
        /// </summary>
        public void Init()
        {
            // Set mid point
            for (uint bitIndex = 1; bitIndex < (1 << NumBitLevels); bitIndex++)
                Models[bitIndex].Init();
        }

        /// <summary>
        /// Decodes bits using the current model, updating probabilities.
        /// </summary>
        /// <param name="rangeDecoder">The range decoder to decode with.</param>
        /// <returns>The decoded bits.</returns>
        public uint Decode(RangeDecoder rangeDecoder)
        {
            uint bitIndex = 1;
            for (int i = NumBitLevels; i > 0; i--)
                bitIndex = (bitIndex << 1) + Models[bitIndex].Decode(rangeDecoder);

            return bitIndex - ((uint)1 << NumBitLevels);
        }

        /// <summary>
        /// Decodes bits using the current model and bits in reverse order, updating probabilities.
        /// </summary>
        /// <param name="rangeDecoder">The range decoder to decode with.</param>
        /// <returns>The decoded bits.</returns>
        public uint ReverseDecode(RangeDecoder rangeDecoder)
        {
            uint bitIndex = 1;
            uint result = 0;
            for (int i = 0; i < NumBitLevels; i++)
            {
                uint bit = Models[bitIndex].Decode(rangeDecoder);
                bitIndex <<= 1;
                bitIndex += bit;
                result |= bit << i;
            }

            return result;
        }

        /// <summary>
        /// Decodes bits using a set of models and bits in reverse order, updating probabilities.
        /// </summary>
        /// <param name="Models">The models to use.</param>
        /// <param name="startIndex">The index of the first model in the set.</param>
        /// <param name="rangeDecoder">The range decoder to decode with.</param>
        /// <param name="NumBitLevels">The number of probability bits to use.</param>
        /// <returns>The decoded bits.</returns>
        public static uint ReverseDecode(BitDecoder[] Models, uint startIndex, RangeDecoder rangeDecoder, int NumBitLevels)
        {
            uint bitIndex = 1;
            uint result = 0;
            for (int i = 0; i < NumBitLevels; i++)
            {
                uint bit = Models[startIndex + bitIndex].Decode(rangeDecoder);
                bitIndex <<= 1;
                bitIndex += bit;
                result |= bit << i;
            }

            return result;
        }
    }
}
