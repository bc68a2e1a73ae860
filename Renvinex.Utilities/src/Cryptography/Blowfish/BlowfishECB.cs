/*
 * Implements the Blowfish block cipher in managed code on 8-byte blocks, each read as two
 * big-endian 32-bit words. The constructor copies the pi-derived constant words into a
 * per-instance P-array and S-boxes, then mixes the key into them. EncryptBlock and DecryptBlock
 * run 16 Feistel rounds with that schedule. BlowfishECB transforms each block alone, while
 * BlowfishCBC chains each block to the previous ciphertext through a value set by SetIV, which is
 * zero until then. Invalidate wipes the schedule.
 */
using System;
using System.Numerics;

namespace Renvinex.Utilities.Cryptography.Blowfish
{
    /// <summary>
    /// Managed Blowfish (64-bit blocks, big-endian words) in ECB mode. Only whole 8-byte blocks are
    /// transformed; the methods return the number of bytes done.
    /// </summary>
    public class BlowfishECB
    {
        public const int BLOCK_SIZE = 8;
        public const int MAX_KEY_LENGTH = 56;

        private const int Rounds = 16;

        /// <summary>
        /// The initial P-array and S-boxes: by the cipher's definition, the fractional hexadecimal
        /// digits of pi in order (P[0] = 0x243F6A88), computed once.
        /// </summary>
        private static readonly Lazy<uint[]> PiWords = new Lazy<uint[]>(() => ComputePiWords(18 + 4 * 256));

        /// <summary>
        /// p holds 18 subkeys and s0 to s3 hold 256 words each. Every instance fills them from the
        /// pi words and then overwrites them with key-dependent values.
        /// </summary>
        private uint[] p;
        private uint[] s0, s1, s2, s3;

        public BlowfishECB(byte[] key, int offset, int length)
        {
            if (length <= 0 || length > MAX_KEY_LENGTH)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "The Blowfish key length must be 1 to 56 bytes");
            }
            Initialize(key, offset, length);
        }

        private void Initialize(byte[] key, int offset, int length)
        {
            uint[] pi = PiWords.Value;
            p = new uint[18];
            // The pi words are laid out as the 18 P words followed by the four S-boxes of 256
            // words each, which is where the offsets 18, 274, 530 and 786 come from.
            Array.Copy(pi, 0, p, 0, 18);
            s0 = new uint[256];
            s1 = new uint[256];
            s2 = new uint[256];
            s3 = new uint[256];
            Array.Copy(pi, 18, s0, 0, 256);
            Array.Copy(pi, 18 + 256, s1, 0, 256);
            Array.Copy(pi, 18 + 512, s2, 0, 256);
            Array.Copy(pi, 18 + 768, s3, 0, 256);

            // The key is cycled because k wraps at length. With a 5-byte key, P[0] takes bytes 0
            // to 3 and P[1] takes bytes 4, 0, 1 and 2.
            int k = 0;
            for (int i = 0; i < 18; i++)
            {
                uint word = 0;
                for (int j = 0; j < 4; j++)
                {
                    word = (word << 8) | key[offset + k];
                    k = (k + 1) % length;
                }
                p[i] ^= word;
            }

            // Starting from a zero block, each encryption's output replaces the next two words,
            // first of P and then of each S-box. Each encryption uses the words already replaced,
            // so this order cannot change. That makes 9 + 512 = 521 encryptions per key.
            uint left = 0, right = 0;
            for (int i = 0; i < 18; i += 2)
            {
                EncryptBlock(ref left, ref right);
                p[i] = left;
                p[i + 1] = right;
            }
            foreach (uint[] box in new[] { s0, s1, s2, s3 })
            {
                for (int i = 0; i < 256; i += 2)
                {
                    EncryptBlock(ref left, ref right);
                    box[i] = left;
                    box[i + 1] = right;
                }
            }
        }

        private static uint[] ComputePiWords(int count)
        {
            // pi = 16 arctan(1/5) - 4 arctan(1/239) (Machin), in fixed point with guard bits.
            int bits = count * 32 + 64;
            // The 64 extra low bits absorb the rounding of each truncated division and are dropped
            // by the shift below. For 1042 words, bits is 33408.
            BigInteger one = BigInteger.One << bits;
            BigInteger pi = 16 * ArcTanInverse(5, one) - 4 * ArcTanInverse(239, one);
            // Subtracting 3 leaves only the fractional part, whose leading bits become words[0].
            BigInteger fraction = pi - (3 * one);
            BigInteger digits = fraction >> 64; // count * 32 bits of the fraction
            var words = new uint[count];
            // Filling from the end takes the lowest 32 bits first, so words[0] ends up with the
            // most significant fractional digits.
            for (int i = count - 1; i >= 0; i--)
            {
                words[i] = (uint)(digits & uint.MaxValue);
                digits >>= 32;
            }
            return words;
        }

        /// <summary>
        /// Sums arctan(1/x) = 1/x - 1/(3x^3) + 1/(5x^5) - ... in fixed point scaled by one. term
        /// holds one/x^(2k+1) and is divided by 2k+1 to give each part, with the sign alternating
        /// by k. The loop ends once term truncates to zero.
        /// </summary>
        private static BigInteger ArcTanInverse(int x, BigInteger one)
        {
            BigInteger xSquared = x * x;
            BigInteger term = one / x;
            BigInteger sum = term;
            for (int k = 1; !term.IsZero; k++)
            {
                term /= xSquared;
                BigInteger part = term / (2 * k + 1);
                sum = (k & 1) == 1 ? sum - part : sum + part;
            }
            return sum;
        }

        private uint F(uint x)
        {
            // The four bytes of x, high byte first, each index one S-box. The result is (S0 + S1)
            // xor S2, then + S3, with additions wrapping mod 2^32.
            return ((s0[x >> 24] + s1[(x >> 16) & 0xff]) ^ s2[(x >> 8) & 0xff]) + s3[x & 0xff];
        }

        protected void EncryptBlock(ref uint left, ref uint right)
        {
            uint l = left, r = right;
            // Each pass does two rounds, 16 in all, using P[0] to P[15]. The final assignment
            // undoes the last swap, and P[16] and P[17] are XORed onto the output.
            for (int i = 0; i < Rounds; i += 2)
            {
                l ^= p[i];
                r ^= F(l);
                r ^= p[i + 1];
                l ^= F(r);
            }
            left = r ^ p[17];
            right = l ^ p[16];
        }

        protected void DecryptBlock(ref uint left, ref uint right)
        {
            uint l = left, r = right;
            // Runs the same rounds with the subkeys in reverse, P[17] down to P[2], and finishes
            // with P[0] and P[1]. This inverts EncryptBlock because each XOR is undone in the
            // opposite order.
            for (int i = Rounds + 1; i > 1; i -= 2)
            {
                l ^= p[i];
                r ^= F(l);
                r ^= p[i - 1];
                l ^= F(r);
            }
            left = r ^ p[0];
            right = l ^ p[1];
        }

        protected static uint ReadWord(byte[] buffer, int offset)
        {
            // The bytes 01 02 03 04 read as 0x01020304.
            return ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        protected static void WriteWord(uint value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        public virtual int Encrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
        {
            // A trailing partial block is left untouched and not counted, so a count of 20 does
            // two blocks and returns 16.
            count -= count % BLOCK_SIZE;
            for (int i = 0; i < count; i += BLOCK_SIZE)
            {
                // Both words are read before anything is written, so dataIn and dataOut may be the
                // same buffer at the same position.
                uint left = ReadWord(dataIn, posIn + i), right = ReadWord(dataIn, posIn + i + 4);
                EncryptBlock(ref left, ref right);
                WriteWord(left, dataOut, posOut + i);
                WriteWord(right, dataOut, posOut + i + 4);
            }
            return count;
        }

        public virtual int Decrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
        {
            count -= count % BLOCK_SIZE;
            for (int i = 0; i < count; i += BLOCK_SIZE)
            {
                uint left = ReadWord(dataIn, posIn + i), right = ReadWord(dataIn, posIn + i + 4);
                DecryptBlock(ref left, ref right);
                WriteWord(left, dataOut, posOut + i);
                WriteWord(right, dataOut, posOut + i + 4);
            }
            return count;
        }

        /// <summary>Wipes the key schedule; the instance cannot be used afterwards.</summary>
        /// <summary>
        /// Decrypts bytes encrypted in ECB mode with the UTF-8 bytes of a text key, and returns the
        /// UTF-8 text they hold (padding and trailing zero bytes removed).
        /// </summary>
        public static string DecryptToString(byte[] encrypted, string key)
        {
            return System.Text.Encoding.UTF8.GetString(Extensions.DecryptWithBlowfish(encrypted, System.Text.Encoding.UTF8.GetBytes(key), System.Security.Cryptography.CipherMode.ECB)).TrimEnd('\0');
        }

        public virtual void Invalidate()
        {
            // Clears the arrays in place and then drops them, so any later Encrypt or Decrypt
            // throws on the null arrays.
            foreach (uint[] array in new[] { p, s0, s1, s2, s3 })
            {
                if (array != null)
                {
                    Array.Clear(array, 0, array.Length);
                }
            }
            p = s0 = s1 = s2 = s3 = null;
        }
    }

    /// <summary>
    /// Managed Blowfish in CBC mode: each block is chained to the one before, starting from the IV
    /// (<see cref="SetIV"/>).
    /// </summary>
    public class BlowfishCBC : BlowfishECB
    {
        /// <summary>
        /// The chaining value starts as the IV and is then the last ciphertext block. It persists
        /// across calls, so data can be processed in pieces of whole blocks.
        /// </summary>
        private uint ivLeft, ivRight;

        public BlowfishCBC(byte[] key, int offset, int length)
            : base(key, offset, length)
        {
        }

        public void SetIV(byte[] buffer, int offset)
        {
            ivLeft = ReadWord(buffer, offset);
            ivRight = ReadWord(buffer, offset + 4);
        }

        public override int Encrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
        {
            count -= count % BLOCK_SIZE;
            for (int i = 0; i < count; i += BLOCK_SIZE)
            {
                // The plaintext is XORed with the previous ciphertext (or the IV) before
                // encryption, and the result becomes the next chaining value.
                uint left = ReadWord(dataIn, posIn + i) ^ ivLeft, right = ReadWord(dataIn, posIn + i + 4) ^ ivRight;
                EncryptBlock(ref left, ref right);
                ivLeft = left;
                ivRight = right;
                WriteWord(left, dataOut, posOut + i);
                WriteWord(right, dataOut, posOut + i + 4);
            }
            return count;
        }

        public override int Decrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
        {
            count -= count % BLOCK_SIZE;
            for (int i = 0; i < count; i += BLOCK_SIZE)
            {
                // The ciphertext is kept before decrypting so it can become the next chaining
                // value. This also lets dataIn and dataOut be the same buffer.
                uint cipherLeft = ReadWord(dataIn, posIn + i), cipherRight = ReadWord(dataIn, posIn + i + 4);
                uint left = cipherLeft, right = cipherRight;
                DecryptBlock(ref left, ref right);
                WriteWord(left ^ ivLeft, dataOut, posOut + i);
                WriteWord(right ^ ivRight, dataOut, posOut + i + 4);
                ivLeft = cipherLeft;
                ivRight = cipherRight;
            }
            return count;
        }

        public override void Invalidate()
        {
            // Resets the chaining value as well as clearing the key schedule.
            ivLeft = ivRight = 0;
            base.Invalidate();
        }
    }
}
