using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Renvinex.Utilities.Collections;

namespace Renvinex.Utilities.Cryptography
{
	/// <summary>
	/// A stream that calculates the specified hash for each n-bytes of the inner stream
	/// as well as a compound hash of all n-byte blocks.
	/// </summary>
	public class CompoundHashStream : Streams.WrapperStream
	{
		/// <summary>
		/// Each blockSize-byte block is hashed with blockHasher, and those digests are fed in order
		/// into compoundHasher. With blockSize 4, writing 10 bytes hashes two full blocks and
		/// buffers 2 bytes; that 2-byte tail is hashed as a short block at finalization.
		/// </summary>
		readonly byte[] blockHash;
		OpenSSL.EvpMessageDigest blockHasher;
		readonly int blockSize;
		byte[] compoundHash;
		OpenSSL.EvpMessageDigest compoundHasher;
		byte[] currentBlock;
		int currentBlockEnd;

	    /// <summary>	
        /// Initializes a new instance of the <see cref="CompoundHashStream"/> class.
	    /// </summary>
	    /// <param name="blockHasher">The hashing algorithm for the individual blocks.</param>
	    /// <param name="blockSize">Size of the block.</param>
	    /// <param name="needBlockHashes">if set to <c>true</c>, the individual block hashes will be stored for later retrieval.</param>
	    /// <param name="compoundHasher">The compound hashing algorithm.</param>
	    /// <param name="innerStream">The inner stream.</param>
	    /// <param name="leaveInnerStreamOpen">A boolean value that determines if the inner stream should was left open when this stream is closed.</param>
		public CompoundHashStream (OpenSSL.EvpMessageDigest blockHasher, int blockSize, bool needBlockHashes, OpenSSL.EvpMessageDigest compoundHasher, Stream innerStream, bool leaveInnerStreamOpen = false) : base (innerStream, leaveInnerStreamOpen)
		{
			this.blockHasher = blockHasher;
			this.blockSize = blockSize;
			this.compoundHasher = compoundHasher;

			// HashSize is in bits, so 256 gives a 32-byte buffer, reused for every block.
			blockHash = new byte[blockHasher.HashSize / 8];
			// Pooled buffer, returned to the pool in Dispose.
			currentBlock = GCUtils.BufferManager.TakeBuffer (blockSize);
			if (needBlockHashes) {
				BlockHashes = new List<byte[]>();
			}
		}

		/// <summary>
		/// Seeking is not supported.
		/// </summary>
		public override bool CanSeek {
			get {
				return false;
			}
		}

		/// <summary>
		/// A list of the block hashes.
		/// </summary>
		/// <value>The block hashes.</value>
		public List<byte[]> BlockHashes {
			get;
		}

		/// <summary>
		/// Gets the current compound hash value.
		/// </summary>
		/// <value>The current hash.</value>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public byte[] Hash {
			get {
				FinalizeHash ();
				return compoundHash;
			}
		}

		/// <summary>
		/// Serves no useful purpose. Will throw exception.
		/// </summary>
		public override long Seek (long offset, SeekOrigin origin)
		{
			throw new NotSupportedException ();
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected override void Dispose (bool disposing)
		{
			try {
				// Finalizing hashes any buffered tail, which still needs currentBlock and both
				// hashers, so it must come before the buffer is returned and the hashers are
				// disposed.
				FinalizeHash ();
				GCUtils.BufferManager.ReturnBuffer (ref currentBlock);

				if (blockHasher != null) {
					blockHasher.Dispose ();
					blockHasher = null;
				}

				if (compoundHasher != null) {
					compoundHasher.Dispose ();
					compoundHasher = null;
				}
			} finally {
				base.Dispose (disposing);
			}
		}

		/// <summary>
		/// Reads a specified number of bytes from the inner stream and computes the block and compound hashes.
		/// </summary>
		public override int Read (byte[] buffer, int offset, int count)
		{
			int readCount = base.Read (buffer, offset, count);
			// At end of stream readCount is 0 and nothing is hashed.
			ProcessData (buffer, offset, readCount);

			return readCount;
		}

		/// <summary>
		/// Writes a block of bytes to the inner stream and computes the block and compound hashes.
		/// </summary>
		public override void Write (byte[] buffer, int offset, int count)
		{
			// Data is hashed only after the inner write succeeds.
			base.Write (buffer, offset, count);
			ProcessData (buffer, offset, count);
		}

        /// <inheritdoc />
		public override void Close ()
		{
			FinalizeHash ();
			base.Close ();
		}

		/// <summary>
		/// Performs the final hash computation over all data passed through the stream.
		/// </summary>
		public void FinalizeHash ()
		{
			// After the first call the result is cached and compoundHasher is disposed, so all
			// data must pass through before Hash is read, Close is called or the stream is
			// disposed. Close and Dispose both call this, and this guard makes the second call a
			// no-op.
			if (compoundHash != null) {
				return;
			}

			if (currentBlockEnd > 0) {
				ProcessBlock (currentBlock, 0, currentBlockEnd);
				currentBlockEnd = 0;
			}

			// The block digests were already fed in, so the final transform adds no data.
			compoundHasher.TransformFinalBlock (blockHash, 0, 0);
			compoundHash = compoundHasher.Hash;
			compoundHasher.Dispose ();
			compoundHasher = null;
		}

		private void ProcessData (byte[] buffer, int offset, int count)
		{
			while (count > 0) {
				// While nothing is buffered, whole blocks are hashed straight from the caller's
				// buffer without copying.
				if (currentBlockEnd == 0) {
					while (count >= blockSize) {
						ProcessBlock (buffer, offset, blockSize);
						offset += blockSize;
						count -= blockSize;

						if (count == 0) {
							return;
						}
					}
				}

				// Otherwise the pending block is filled. Once full it is hashed and the buffer is
				// reused.
				var missingInCurrentBlock = blockSize - currentBlockEnd;
				var copyCount = Math.Min (count, missingInCurrentBlock);
				Buffer.BlockCopy (buffer, offset, currentBlock, currentBlockEnd, copyCount);
				currentBlockEnd += copyCount;

				if (currentBlockEnd == blockSize) {
					ProcessBlock (currentBlock, 0, currentBlockEnd);
					currentBlockEnd = 0;
				}

				offset += copyCount;
				count -= copyCount;
			}
		}

		private void ProcessBlock (byte[] buffer, int offset, int count)
		{
			blockHasher.ComputeHash (buffer, offset, count, blockHash, 0);
			compoundHasher.TransformBlock (blockHash, 0, blockHash.Length, null, 0);

			if (BlockHashes == null) {
				return;
			}

			// blockHash is overwritten by the next block, so the stored entry must not share its
			// array.
			var blockHashClone = blockHash.Range(0);

			BlockHashes.Add (blockHashClone);
		}
	}
}
