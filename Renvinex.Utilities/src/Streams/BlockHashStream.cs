/*
 * Reads the inner stream one fixed-size block at a time and returns each block's hash bytes in
 * place of the data. The current hash and the read position within it persist between calls, so a
 * hash can span several Read calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Reads an inner stream in blocks of a given size and gives, in its place, the hash of each
    /// block one after the other (the last block may be shorter).
    /// </summary>
    public class BlockHashStream : WrapperStream
    {
        private readonly HashAlgorithm hash;
        private readonly byte[] block;
        /// <summary>
        /// Starts empty so that the first Read finds the hash used up (0 == 0) and loads the first
        /// block.
        /// </summary>
        private byte[] currentHash = new byte[0];
        private int hashPosition;

        public BlockHashStream(HashAlgorithm hash, int blockSize, Stream innerStream, bool leaveInnerStreamOpen = false)
            : base(innerStream, leaveInnerStreamOpen)
        {
            this.hash = hash;
            block = new byte[blockSize];
        }

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (hashPosition == currentHash.Length)
            {
                // ReadGreedy fills the whole block unless the inner stream ends. With a block size
                // of 4096 and 10000 input bytes, the blocks are 4096, 4096 and 1808 bytes, giving
                // three hashes.
                int read = VerifyStreamIsOpen().ReadGreedy(block, 0, block.Length);
                if (read == 0)
                {
                    return 0;
                }
                currentHash = hash.ComputeHash(block, 0, read);
                hashPosition = 0;
            }
            // Never crosses into the next hash. With a 32-byte hash and count 20, the calls return
            // 20 bytes, then 12.
            int amount = Math.Min(count, currentHash.Length - hashPosition);
            Buffer.BlockCopy(currentHash, hashPosition, buffer, offset, amount);
            hashPosition += amount;
            return amount;
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
