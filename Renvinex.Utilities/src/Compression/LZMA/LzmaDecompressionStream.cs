/*
 * Decodes an LZMA stream one symbol at a time. The constructor parses the 13-byte header, builds
 * probability models sized by its properties, allocates a circular window and starts the range
 * decoder on the data after the header. Read calls DecodeNext, which either decodes a literal
 * straight into the caller's buffer or sets up a match in pendingLength and rep0. Read then copies
 * the match bytes out of the window, and a match cut short by the end of the buffer carries on in
 * the next call. GetByte and PutByte share the window, windowPos and outputPosition, and every
 * decoded byte passes through PutByte so later matches can refer to it.
 */
using System;
using System.IO;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Compression.LZMA
{
    /// <summary>
    /// Reads LZMA data in the .lzma layout (after the "AN71" signature): the properties byte, the
    /// dictionary size (4 bytes) and the uncompressed size (8 bytes, little-endian; -1 when an end
    /// marker ends the data), then the range-coded data.
    /// </summary>
    public class LzmaDecompressionStream : WrapperStream
    {
        private const int NumStates = 12;
        private const int NumPosBitsMax = 4;
        private const int NumLenToPosStates = 4;
        private const int StartPosModelIndex = 4;
        private const int EndPosModelIndex = 14;
        /// <summary>
        /// 1 &lt;&lt; 7 = 128. Distances below this read their extra bits from posDecoders, which
        /// holds 128 - 14 = 114 models.
        /// </summary>
        private const int NumFullDistances = 1 << (EndPosModelIndex >> 1);
        private const int NumAlignBits = 4;
        private const int MatchMinLen = 2;

        private readonly RangeDecoder rangeDecoder = new RangeDecoder();
        /// <summary>
        /// Indexed by state and position state together, as (state &lt;&lt; 4) + posState.
        /// </summary>
        private readonly BitDecoder[] isMatch = new BitDecoder[NumStates << NumPosBitsMax];
        private readonly BitDecoder[] isRep = new BitDecoder[NumStates];
        private readonly BitDecoder[] isRepG0 = new BitDecoder[NumStates];
        private readonly BitDecoder[] isRepG1 = new BitDecoder[NumStates];
        private readonly BitDecoder[] isRepG2 = new BitDecoder[NumStates];
        private readonly BitDecoder[] isRep0Long = new BitDecoder[NumStates << NumPosBitsMax];
        private readonly BitTreeDecoder[] posSlotDecoder = new BitTreeDecoder[NumLenToPosStates];
        private readonly BitDecoder[] posDecoders = new BitDecoder[NumFullDistances - EndPosModelIndex];
        private readonly BitTreeDecoder posAlignDecoder = new BitTreeDecoder(NumAlignBits);
        private readonly LenDecoder lenDecoder;
        private readonly LenDecoder repLenDecoder;
        private readonly BitDecoder[] literalProbs;

        private readonly int literalContextBits;
        private readonly int literalPosMask;
        private readonly int posStateMask;
        private readonly long uncompressedSize;
        /// <summary>
        /// Circular history of decoded bytes that matches copy from.
        /// </summary>
        private readonly byte[] window;

        private long outputPosition;
        private int windowPos;
        /// <summary>
        /// LZMA state from 0 to 11; it is below 7 right after a literal and 7 or more after any
        /// match.
        /// </summary>
        private uint state;
        /// <summary>
        /// The last four match distances, most recent first; distance d refers to the byte d + 1
        /// positions back.
        /// </summary>
        private uint rep0, rep1, rep2, rep3;
        /// <summary>
        /// Bytes of the current match still to copy, kept across Read calls.
        /// </summary>
        private int pendingLength;
        private bool endOfStream;

        public LzmaDecompressionStream(Stream input, bool leaveInnerStreamOpen = false)
            : base(input, leaveInnerStreamOpen)
        {
            byte[] header = new byte[13];
            input.ReadBuffer(header, 0, 13);
            int properties = header[0];
            // The properties byte packs (pb * 5 + lp) * 9 + lc, so it must be below 225; for
            // example, 93 gives lc 3, lp 0 and pb 2.
            if (properties >= 9 * 5 * 5)
            {
                throw new DataErrorException("Invalid LZMA properties");
            }
            literalContextBits = properties % 9;
            properties /= 9;
            int literalPosBits = properties % 5;
            int posBits = properties / 5;
            uint dictionarySize = BitConverter.ToUInt32(header, 1);
            uncompressedSize = BitConverter.ToInt64(header, 5);

            literalPosMask = (1 << literalPosBits) - 1;
            posStateMask = (1 << posBits) - 1;
            // The window is the dictionary size kept between 4096 bytes and 1 GiB, so a 64 KiB
            // dictionary gives 65536 bytes and any smaller one gives 4096.
            window = new byte[Math.Max(4096, (int)Math.Min(dictionarySize, 1u << 30))];

            // Each literal context has 0x300 models, so lc 3 and lp 0 give 8 contexts and 6144
            // models.
            literalProbs = new BitDecoder[0x300 << (literalContextBits + literalPosBits)];
            for (int i = 0; i < NumLenToPosStates; i++)
            {
                posSlotDecoder[i] = new BitTreeDecoder(6);
                posSlotDecoder[i].Init();
            }
            lenDecoder = new LenDecoder(posBits);
            repLenDecoder = new LenDecoder(posBits);
            Init(isMatch, isRep, isRepG0, isRepG1, isRepG2, isRep0Long, posDecoders, literalProbs);
            posAlignDecoder.Init();

            rangeDecoder.Init(input);
            // A zero size means there is nothing to decode; a size of -1 leaves the end to the end
            // marker.
            endOfStream = uncompressedSize == 0;
        }

        /// <summary>
        /// Resets each element of every array to its initial state in place.
        /// </summary>
        private static void Init(params BitDecoder[][] arrays)
        {
            foreach (BitDecoder[] array in arrays)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    array[i].Init();
                }
            }
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        /// <summary>
        /// Throws when the header gave -1, since the size is then known only at the end marker.
        /// </summary>
        public override long Length => uncompressedSize >= 0 ? uncompressedSize : throw new NotSupportedException();

        public override long Position
        {
            get => outputPosition;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);
            int total = 0;
            while (total < count)
            {
                if (pendingLength == 0)
                {
                    // With a known size, decoding stops once outputPosition reaches it; with -1,
                    // only the end marker stops it.
                    if (endOfStream || (uncompressedSize >= 0 && outputPosition >= uncompressedSize))
                    {
                        break;
                    }
                    // A literal goes straight into the caller's buffer at the next free index.
                    if (!DecodeNext(buffer, offset + total))
                    {
                        endOfStream = true;
                        break;
                    }
                    // No pending match means a literal was written, so one byte is counted.
                    if (pendingLength == 0)
                    {
                        total++;
                        continue;
                    }
                }

                // Copy from the match
                while (pendingLength > 0 && total < count)
                {
                    // rep0 stays fixed while copying, so a distance shorter than the length
                    // repeats bytes just written; for example, rep0 0 after 'a' with length 4
                    // gives 'aaaa'.
                    byte b = GetByte(rep0);
                    PutByte(b);
                    buffer[offset + total] = b;
                    total++;
                    pendingLength--;
                }
            }
            return total;
        }

        private byte GetByte(uint distance)
        {
            // Distance 0 is the last byte written, and the index wraps to the end of the window;
            // windowPos 2 and distance 4 in a 4096-byte window read index 4093.
            int pos = windowPos - (int)distance - 1;
            if (pos < 0)
            {
                pos += window.Length;
            }
            return window[pos];
        }

        private void PutByte(byte b)
        {
            // Writes at windowPos and wraps to 0 at the end, overwriting the oldest byte, while
            // outputPosition counts every byte decoded.
            window[windowPos++] = b;
            if (windowPos == window.Length)
            {
                windowPos = 0;
            }
            outputPosition++;
        }

        /// <summary>
        /// Decodes one literal (written to buffer[index]) or one match (left in pendingLength).
        /// False at the end marker.
        /// </summary>
        private bool DecodeNext(byte[] buffer, int index)
        {
            // posState is the low pb bits of the output position, for example 0 to 3 for pb 2.
            int posState = (int)outputPosition & posStateMask;
            if (isMatch[(state << NumPosBitsMax) + posState].Decode(rangeDecoder) == 0)
            {
                // The literal context combines the low lp position bits with the top lc bits of
                // the previous byte, which is 0 at the start. With lc 3, lp 0 and previous byte
                // 0xE5 the context is 7, so the models start at 7 * 0x300.
                byte previous = outputPosition > 0 ? GetByte(0) : (byte)0;
                int literalState = (((int)outputPosition & literalPosMask) << literalContextBits) + (previous >> (8 - literalContextBits));
                int baseIndex = literalState * 0x300;
                uint symbol = 1;
                // After a match (state 7 or more) the byte at rep0 guides decoding. Each bit uses
                // models chosen by that byte's bit until a decoded bit differs, and the plain loop
                // below then finishes the byte.
                if (state >= 7)
                {
                    uint matchByte = GetByte(rep0);
                    do
                    {
                        uint matchBit = (matchByte >> 7) & 1;
                        matchByte <<= 1;
                        uint bit = literalProbs[baseIndex + ((1 + matchBit) << 8) + symbol].Decode(rangeDecoder);
                        symbol = (symbol << 1) | bit;
                        if (matchBit != bit)
                        {
                            break;
                        }
                    }
                    while (symbol < 0x100);
                }
                // symbol starts at 1 as a marker bit; after eight bits it lies between 0x100 and
                // 0x1FF, and the cast drops the marker.
                while (symbol < 0x100)
                {
                    symbol = (symbol << 1) | literalProbs[baseIndex + symbol].Decode(rangeDecoder);
                }
                byte literal = (byte)symbol;
                PutByte(literal);
                buffer[index] = literal;
                // After a literal the state falls below 7: states 0 to 3 go to 0, 4 to 9 lose 3,
                // and 10 and 11 lose 6.
                state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                return true;
            }

            int length;
            if (isRep[state].Decode(rangeDecoder) == 1)
            {
                if (isRepG0[state].Decode(rangeDecoder) == 0)
                {
                    // A short rep: a single byte at distance rep0.
                    if (isRep0Long[(state << NumPosBitsMax) + posState].Decode(rangeDecoder) == 0)
                    {
                        state = state < 7 ? 9u : 11u;
                        pendingLength = 1;
                        return true;
                    }
                }
                else
                {
                    // Picks rep1, rep2 or rep3 and moves it to the front, shifting the more recent
                    // distances back by one.
                    uint distance;
                    if (isRepG1[state].Decode(rangeDecoder) == 0)
                    {
                        distance = rep1;
                    }
                    else
                    {
                        if (isRepG2[state].Decode(rangeDecoder) == 0)
                        {
                            distance = rep2;
                        }
                        else
                        {
                            distance = rep3;
                            rep3 = rep2;
                        }
                        rep2 = rep1;
                    }
                    rep1 = rep0;
                    rep0 = distance;
                }
                // Rep match lengths start at MatchMinLen, which is 2.
                length = (int)repLenDecoder.Decode(rangeDecoder, (uint)posState) + MatchMinLen;
                state = state < 7 ? 8u : 11u;
            }
            else
            {
                // A new match: older distances shift back, and rep0 receives the decoded distance.
                rep3 = rep2;
                rep2 = rep1;
                rep1 = rep0;
                length = MatchMinLen + (int)lenDecoder.Decode(rangeDecoder, (uint)posState);
                state = state < 7 ? 7u : 10u;
                // Lengths 2, 3, 4, and 5 or more each pick one of the four slot trees.
                int lenToPosState = Math.Min(length - MatchMinLen, NumLenToPosStates - 1);
                uint posSlot = posSlotDecoder[lenToPosState].Decode(rangeDecoder);
                // Slots 0 to 3 are the distance itself. Higher slots give a base plus extra bits;
                // slot 9, for example, adds 3 bits to base 3 << 3 = 24, covering distances 24 to
                // 31.
                if (posSlot >= StartPosModelIndex)
                {
                    int numDirectBits = (int)((posSlot >> 1) - 1);
                    rep0 = (2 | (posSlot & 1)) << numDirectBits;
                    if (posSlot < EndPosModelIndex)
                    {
                        // Slots below 14 read their extra bits as a reversed tree from
                        // posDecoders, starting at base - slot - 1.
                        rep0 += BitTreeDecoder.ReverseDecode(posDecoders, rep0 - posSlot - 1, rangeDecoder, numDirectBits);
                    }
                    else
                    {
                        // Larger distances take all but the last 4 extra bits as direct bits and
                        // the last 4 from the align tree.
                        rep0 += rangeDecoder.DecodeDirectBits(numDirectBits - NumAlignBits) << NumAlignBits;
                        rep0 += posAlignDecoder.ReverseDecode(rangeDecoder);
                        // A distance of 0xFFFFFFFF is the end marker, which makes Read mark the
                        // end.
                        if (rep0 == 0xFFFFFFFF)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    rep0 = posSlot;
                }
            }

            // A distance must refer to bytes already decoded and still held in the window;
            // otherwise decoding stops with DataErrorException.
            if (rep0 >= outputPosition || rep0 >= window.Length)
            {
                throw new DataErrorException("LZMA data is corrupt: match distance out of range");
            }
            pendingLength = length;
            return true;
        }

        /// <summary>
        /// Decodes a match length minus MatchMinLen: 0 to 7 from the low trees, 8 to 15 from the
        /// mid trees and 16 to 271 from the high tree, so lengths run from 2 to 273.
        /// </summary>
        private sealed class LenDecoder
        {
            private BitDecoder choice;
            private BitDecoder choice2;
            private readonly BitTreeDecoder[] lowCoder = new BitTreeDecoder[1 << NumPosBitsMax];
            private readonly BitTreeDecoder[] midCoder = new BitTreeDecoder[1 << NumPosBitsMax];
            private readonly BitTreeDecoder highCoder = new BitTreeDecoder(8);

            public LenDecoder(int posBits)
            {
                choice.Init();
                choice2.Init();
                // Only 1 << pb low and mid trees are built, which is enough because posState is
                // masked to pb bits.
                for (int i = 0; i < (1 << posBits); i++)
                {
                    lowCoder[i] = new BitTreeDecoder(3);
                    lowCoder[i].Init();
                    midCoder[i] = new BitTreeDecoder(3);
                    midCoder[i].Init();
                }
                highCoder.Init();
            }

            public uint Decode(RangeDecoder rangeDecoder, uint posState)
            {
                if (choice.Decode(rangeDecoder) == 0)
                {
                    return lowCoder[posState].Decode(rangeDecoder);
                }
                if (choice2.Decode(rangeDecoder) == 0)
                {
                    return 8 + midCoder[posState].Decode(rangeDecoder);
                }
                return 16 + highCoder.Decode(rangeDecoder);
            }
        }
    }
}
