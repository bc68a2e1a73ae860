/*
 * Decodes LZMA's arithmetic-coded bits. RangeDecoder holds the current interval (Range) and where
 * the stream's value falls in it (Code). Each BitDecoder keeps one adaptive probability that
 * splits that interval for its next bit. Init must run before any decode, and every decode narrows
 * Range and then calls Normalize to refill it from the stream.
 */
using System.IO;

namespace Renvinex.Utilities.Compression.LZMA
{
    /// <summary>
    /// The range decoder of LZMA: reads the arithmetic-coded bits of the stream.
    /// </summary>
    internal sealed class RangeDecoder
    {
        public const uint TopValue = 1 << 24;

        private Stream stream;

        public uint Range;
        public uint Code;

        public void Init(Stream input)
        {
            stream = input;
            Code = 0;
            Range = 0xFFFFFFFF;
            // Five bytes are read, but Code keeps only 32 bits, so the first byte is shifted out
            // entirely.
            for (int i = 0; i < 5; i++)
            {
                Code = (Code << 8) | ReadByte();
            }
        }

        public byte ReadByte()
        {
            int value = stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException("LZMA data ended early");
            }
            return (byte)value;
        }

        public void Normalize()
        {
            // Adds one byte of precision when Range has fallen below 2^24, reading at most one
            // byte per call, so callers normalize after every bit.
            if (Range < TopValue)
            {
                Code = (Code << 8) | ReadByte();
                Range <<= 8;
            }
        }

        /// <summary>Reads bits that have a probability of one half each.</summary>
        public uint DecodeDirectBits(int numTotalBits)
        {
            uint result = 0;
            for (int i = numTotalBits; i > 0; i--)
            {
                Range >>= 1;
                // t is 1 when Code < Range, because the subtraction wraps and sets the top bit;
                // that gives bit 0 and leaves Code alone. Otherwise t is 0, Range is subtracted
                // and the bit is 1. For example, Range 0x40000000 and Code 0x50000000 give bit 1
                // and Code 0x10000000.
                uint t = (Code - Range) >> 31;
                Code -= Range & (t - 1);
                result = (result << 1) | (1 - t);
                Normalize();
            }
            return result;
        }
    }

    /// <summary>
    /// One adaptive bit probability of LZMA.
    /// </summary>
    internal struct BitDecoder
    {
        public const int NumBitModelTotalBits = 11;
        public const uint BitModelTotal = 1 << NumBitModelTotalBits;
        private const int NumMoveBits = 5;

        /// <summary>
        /// Being a struct, a copy adapts on its own, so decoders must be called on their stored
        /// location for prob to persist.
        /// </summary>
        private uint prob;

        public void Init()
        {
            // prob is the chance of a 0 bit in 2048ths, so 1024 is one half.
            prob = BitModelTotal >> 1;
        }

        public uint Decode(RangeDecoder rangeDecoder)
        {
            uint bound = (rangeDecoder.Range >> NumBitModelTotalBits) * prob;
            if (rangeDecoder.Code < bound)
            {
                rangeDecoder.Range = bound;
                // Each decoded bit moves prob 1/32 of the way toward its own end: from 1024, a 0
                // gives 1056 and a 1 gives 992.
                prob += (BitModelTotal - prob) >> NumMoveBits;
                rangeDecoder.Normalize();
                return 0;
            }
            rangeDecoder.Range -= bound;
            rangeDecoder.Code -= bound;
            prob -= prob >> NumMoveBits;
            rangeDecoder.Normalize();
            return 1;
        }
    }
}
