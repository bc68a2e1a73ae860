/*
 * Reconstructs new data by applying a block-structured patch stream to an old stream and returns
 * the result through Read as a read-only stream. The constructor reads a 64-bit output length from
 * the patch header. Read then drives a state machine: for each block it loads a slice of the old
 * stream into a buffer and either extracts, interleaving literal patch bytes with ranges copied
 * from that old block as described by a control table, or copies bytes straight from the patch
 * stream. State, buffers and offsets persist in fields between calls, so a Read may stop mid-block
 * and the next call resumes there. A zero-length copy block ends the stream and frees the buffers.
 */
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using System;
using System.IO;

namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// A read-only stream that presents data resulting from the application of patch bytes to an existing stream.
    /// </summary>
    public sealed class BinaryPatchStream : BasePatchStream
    {
        /// <summary>
        /// Create an instance indicating the original data and the patch data.
        /// </summary>
        /// <exception cref="System.IO.IOException">Underlying IO exception.</exception>
        /// <exception cref="InvalidPatchDataException">The patch data is malformed or not suitable for the original data.</exception>
        public BinaryPatchStream(System.IO.Stream oldStream, bool leaveOldStreamOpen, System.IO.Stream patchStream, bool leavePatchStreamOpen) : base(oldStream, leaveOldStreamOpen, patchStream, leavePatchStreamOpen)
        {
            // If reading the header fails, any stream the caller did not ask to keep open is
            // closed before rethrowing, since no instance is returned for the caller to dispose.
            try
            {
                // The first eight bytes of the patch stream hold the length of the patched output,
                // which is passed to SetLength.
                long length = patchStream.ReadInt64();
                this.SetLength(length);
            }
            catch (Exception)
            {
                // Ensure we clean up on error.
                if (!leavePatchStreamOpen)
                {
                    patchStream.Close();
                }

                if (!leaveOldStreamOpen)
                {
                    oldStream.Close();
                }

                throw;
            }
        }

        /// <summary>
        /// Steps of the Read state machine: Start begins each block, the Extract states walk the
        /// control table, the Copy states pass patch bytes through, and EndOfStream is terminal.
        /// </summary>
        private enum BinaryPatchState
        {
            Start,
            ExtractStart,
            ExtractLoop,
            ExtractFromPatch,
            ExtractFromPatchLoop,
            ExtractFromOld,
            ExtractFromOldLoop,
            CopyStart,
            CopyLoop,
            EndOfStream
        }

        /// <summary>
        /// Maximum size of a block of data to be accumulated from the old stream, which translates into the
        /// maximum size needed for the local copy buffer.
        /// </summary>
        /// <remarks>
        /// Each old block may indicate regions of new data to be patched in, and the CHUNK sections cannot
        /// exceed this size.
        /// </remarks>
        internal const int MAX_BLOCK_SIZE = 2097152; // Must be 2 MiB as per the definition of this patch format flavour.

        /// <summary>
        /// Byte length of the control table loaded for the current extract block.
        /// </summary>
        private int controlBufferSize;
        /// <summary>
        /// Number of old-stream bytes loaded for the current block; it bounds every old range an
        /// entry may reference.
        /// </summary>
        private int oldBlockSize;
        /// <summary>
        /// Full length of the current block's literal patch data, kept because patchStreamBytesLeft
        /// is reused for each entry.
        /// </summary>
        private int patchBlockSize;
        /// <summary>
        /// Holds the control table; it starts at 65536 bytes and grows through CheckBufferCapacity.
        /// </summary>
        private byte[] controlBuffer = new byte[65536];
        /// <summary>
        /// The current entry's output offset within the block, where its old data starts.
        /// </summary>
        private int entryBufferOffset;
        /// <summary>
        /// Old bytes still to copy for the current entry; it counts down as data is emitted.
        /// </summary>
        private int entryLength;
        /// <summary>
        /// The current entry's start offset in the old block.
        /// </summary>
        private int entryUseOffset;
        /// <summary>
        /// Position of the next undecoded entry in controlBuffer.
        /// </summary>
        private int extractOffset;
        /// <summary>
        /// Read position in oldStreamBuffer while an entry's old bytes are copied.
        /// </summary>
        private int oldStreamBufferOffset;
        private byte[] oldStreamBuffer = new byte[65536];
        /// <summary>
        /// Bytes emitted so far within the current extract block, counting both literal and
        /// old-data copies; entry output offsets are measured in this coordinate.
        /// </summary>
        private int outputOffset;
        /// <summary>
        /// Read position in patchStreamBuffer; it advances across all entries of a block.
        /// </summary>
        private int patchStreamBufferOffset;
        /// <summary>
        /// Literal bytes still due: first the whole literal length, then for each entry the gap
        /// before its old data, and for copy blocks the pass-through bytes remaining.
        /// </summary>
        private int patchStreamBytesLeft;
        private byte[] patchStreamBuffer = new byte[65536];
        /// <summary>
        /// Persists between Read calls so decoding resumes where the previous call stopped; it
        /// starts at Start, the enum's default.
        /// </summary>
        private BinaryPatchState state;

        /// <inheritdoc/>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int result = 0;
            int loops = 0;

            try
            {
                // Runs until the caller's request is filled or the known length is reached; a
                // negative length means the end is learned only from the end marker. Iterations
                // that only change state move no data, so several can pass per byte returned.
                while (count > 0 && (this.length < 0 || this.position < this.length))
                {
                    // Protect against bugs by breaking infinite loops.
                    ++loops;
                    // Guards against a state that never advances: reaching int.MaxValue iterations
                    // in one call is reported as invalid patch data naming the current state.
                    if (loops == int.MaxValue)
                    {
                        throw new InvalidPatchDataException(this, Resources.Invalid_patch_state + this.state.ToString());
                    }

                    int currentTransferLength = 0;
                    switch (this.state)
                    {
                        // Each block begins with a 32-bit old-block size from 0 to MAX_BLOCK_SIZE;
                        // that many old-stream bytes are read into oldStreamBuffer so extract
                        // entries can index into them.
                        case BinaryPatchState.Start:
                            // Read the diff for each block.
                            int blockSize = this.PatchStream.ReadInt32();
                            if (blockSize != 0)
                            {
                                if (blockSize < 0 || blockSize > MAX_BLOCK_SIZE)
                                {
                                    throw new InvalidPatchDataException(this, Resources.Invalid_patch_old_block_size_x.FormatWith(blockSize));
                                }

                                CheckBufferCapacity(ref this.oldStreamBuffer, blockSize);
                                OldStream.ReadBuffer(this.oldStreamBuffer, 0, blockSize);
                                this.oldBlockSize = blockSize;
                            }
                            else if (this.KeepOldStreamPositionInSync)
                            {
                                // Not changing any data, but keep old stream position in sync with patch stream...
                                CheckBufferCapacity(ref this.oldStreamBuffer, MAX_BLOCK_SIZE);
                                // With a zero block size, up to MAX_BLOCK_SIZE old bytes are
                                // consumed and discarded so the old stream advances as if a full
                                // block had been read; oldBlockSize is still set to 0 below, so no
                                // entry may reference these bytes.
                                OldStream.ReadGreedy(this.oldStreamBuffer, 0, MAX_BLOCK_SIZE);
                            }

                            if (blockSize == 0)
                            {
                                this.oldBlockSize = 0;
                            }

                            // One byte selects the block's body: 0 passes bytes through from the
                            // patch stream, 1 extracts using a control table, and any other value
                            // is rejected.
                            byte patchType = this.PatchStream.ReadUInt8();
                            switch (patchType)
                            {
                                case 0:
                                    this.state = BinaryPatchState.CopyStart;
                                    break;
                                case 1:
                                    this.state = BinaryPatchState.ExtractStart;
                                    break;
                                default:
                                    throw new InvalidPatchDataException(this, Resources.Invalid_patch_instruction + patchType.ToString());
                            }

                            break;
                        case BinaryPatchState.ExtractStart:
                            this.PatchStream.ReadUInt32(); // Unused in RSP.
                            this.PatchStream.ReadUInt32(); // Unused in RSP.

                            this.outputOffset = 0;

                            this.patchStreamBufferOffset = 0;
                            // Two 32-bit lengths follow: the literal patch data, which must be 1
                            // to MAX_BLOCK_SIZE, and the control table, 0 to MAX_BLOCK_SIZE; both
                            // are then read whole into their buffers.
                            this.patchStreamBytesLeft = this.PatchStream.ReadInt32();
                            this.controlBufferSize = this.PatchStream.ReadInt32();
                            if (this.patchStreamBytesLeft <= 0 || this.patchStreamBytesLeft > MAX_BLOCK_SIZE)
                            {
                                throw new InvalidPatchDataException(this, Resources.Invalid_patch_block_size_x.FormatWith(this.patchStreamBytesLeft));
                            }

                            if (this.controlBufferSize < 0 || this.controlBufferSize > MAX_BLOCK_SIZE)
                            {
                                throw new InvalidPatchDataException(this, Resources.Invalid_patch_block_size_x.FormatWith(this.controlBufferSize));
                            }

                            this.patchBlockSize = this.patchStreamBytesLeft;
                            CheckBufferCapacity(ref this.patchStreamBuffer, this.patchStreamBytesLeft);
                            this.PatchStream.ReadBuffer(this.patchStreamBuffer, 0, this.patchStreamBytesLeft);

                            CheckBufferCapacity(ref this.controlBuffer, this.controlBufferSize);
                            this.PatchStream.ReadBuffer(this.controlBuffer, 0, this.controlBufferSize);

                            this.extractOffset = 0;

                            this.state = BinaryPatchState.ExtractLoop;
                            break;
                        case BinaryPatchState.ExtractLoop:
                            // Each control entry is 10 bytes: a 16-bit length of old data to copy,
                            // a 32-bit offset into the old block, and a 32-bit output offset at
                            // which that old data begins. A trailing fragment shorter than 10
                            // bytes is rejected, and an exhausted table sends control back to
                            // Start for the next block.
                            if (this.extractOffset < this.controlBufferSize)
                            {
                                if (this.controlBufferSize - this.extractOffset < 2 + 4 + 4)
                                {
                                    throw new InvalidPatchDataException(this, Resources.Invalid_patch_block_size_x.FormatWith(this.controlBufferSize));
                                }

                                this.entryLength = ByteOrderConverter.ToUInt16(this.controlBuffer, this.extractOffset);
                                this.entryUseOffset = ByteOrderConverter.ToInt32(this.controlBuffer, this.extractOffset + 2);
                                this.entryBufferOffset = ByteOrderConverter.ToInt32(this.controlBuffer, this.extractOffset + 2 + 4);
                                this.extractOffset += 2 + 4 + 4;

                                this.state = BinaryPatchState.ExtractFromPatch;
                            }
                            else
                            {
                                this.state = BinaryPatchState.Start;
                            }

                            break;
                        case BinaryPatchState.ExtractFromPatch:
                            // The literal bytes due before this entry's old data are the gap
                            // between its output offset and what has been emitted so far. Example:
                            // outputOffset 120 and entryBufferOffset 150 give 30 patch bytes,
                            // which must still remain in the literal buffer; an offset behind
                            // outputOffset is rejected.
                            this.patchStreamBytesLeft = this.entryBufferOffset - this.outputOffset;
                            if (this.entryBufferOffset < this.outputOffset || this.patchStreamBytesLeft > this.patchBlockSize - this.patchStreamBufferOffset)
                            {
                                throw new InvalidPatchDataException(this, Resources.Invalid_patch_state + this.state.ToString());
                            }

                            this.state = this.patchStreamBytesLeft != 0 ? BinaryPatchState.ExtractFromPatchLoop : BinaryPatchState.ExtractFromOld;
                            break;
                        case BinaryPatchState.ExtractFromPatchLoop:
                            // Copies as much of the pending literal run as the caller's buffer
                            // allows; if count runs out, the state is kept and the next Read
                            // continues from patchStreamBufferOffset.
                            if (this.patchStreamBytesLeft > 0)
                            {
                                currentTransferLength = Math.Min(this.patchStreamBytesLeft, count);
                                Buffer.BlockCopy(this.patchStreamBuffer, this.patchStreamBufferOffset, buffer, offset, currentTransferLength);
                                this.outputOffset += currentTransferLength;
                                this.patchStreamBufferOffset += currentTransferLength;
                                this.patchStreamBytesLeft -= currentTransferLength;
                            }

                            if (this.patchStreamBytesLeft == 0)
                            {
                                this.state = BinaryPatchState.ExtractFromOld;
                            }
                            else if (this.patchStreamBytesLeft < 0)
                            {
                                throw new InvalidPatchDataException(this, Resources.Invalid_patch_state + this.state.ToString());
                            }

                            break;
                        case BinaryPatchState.ExtractFromOld:
                            // A zero-length entry emits only its literal bytes. Otherwise the old
                            // range must lie wholly inside the loaded old block, and the long cast
                            // keeps offset plus length from overflowing int. Example: oldBlockSize
                            // 1000, entryUseOffset 950 and entryLength 100 is rejected.
                            if (this.entryLength > 0)
                            {
                                if (this.entryUseOffset < 0 || (long)this.entryUseOffset + this.entryLength > this.oldBlockSize)
                                {
                                    throw new InvalidPatchDataException(this, Resources.Invalid_patch_state + this.state.ToString());
                                }

                                this.oldStreamBufferOffset = this.entryUseOffset;
                                this.state = BinaryPatchState.ExtractFromOldLoop;
                            }
                            else
                            {
                                this.state = BinaryPatchState.ExtractLoop;
                            }

                            break;
                        case BinaryPatchState.ExtractFromOldLoop:
                            // Emits old-block bytes, possibly across several Read calls; once the
                            // entry is used up, the next control entry is decoded.
                            if (this.entryLength > 0)
                            {
                                currentTransferLength = Math.Min(this.entryLength, count);
                                Buffer.BlockCopy(this.oldStreamBuffer, this.oldStreamBufferOffset, buffer, offset, currentTransferLength);
                                this.outputOffset += currentTransferLength;
                                this.oldStreamBufferOffset += currentTransferLength;
                                this.entryLength -= currentTransferLength;
                            }

                            if (this.entryLength == 0)
                            {
                                this.state = BinaryPatchState.ExtractLoop;
                            }

                            break;
                        case BinaryPatchState.CopyStart:
                            // A copy body starts with a 32-bit length: zero marks the end of the
                            // whole patch, a negative value is invalid, and a positive one is
                            // followed by a 32-bit field and then the raw bytes.
                            this.patchStreamBytesLeft = this.PatchStream.ReadInt32();
                            if (this.patchStreamBytesLeft == 0)
                            {
                                this.state = BinaryPatchState.EndOfStream;
                            }
                            else if (this.patchStreamBytesLeft < 0)
                            {
                                throw new InvalidPatchDataException(this, Resources.Invalid_patch_block_size_x.FormatWith(this.patchStreamBytesLeft));
                            }
                            else
                            {
                                this.PatchStream.ReadUInt32(); // Unused in RSP.
                                this.state = BinaryPatchState.CopyLoop;
                            }

                            break;
                        case BinaryPatchState.CopyLoop:
                            // Raw bytes go from the patch stream straight into the caller's buffer
                            // without staging; after the run, the next block header is read.
                            if (this.patchStreamBytesLeft > 0)
                            {
                                currentTransferLength = Math.Min(this.patchStreamBytesLeft, count);
                                this.PatchStream.ReadBuffer(buffer, offset, currentTransferLength);
                                this.patchStreamBufferOffset += currentTransferLength;
                                this.patchStreamBytesLeft -= currentTransferLength;
                            }

                            if (this.patchStreamBytesLeft == 0)
                            {
                                this.state = BinaryPatchState.Start;
                            }

                            break;
                        case BinaryPatchState.EndOfStream:
                            // Setting count to 0 ends the loop. If no length was known, the bytes
                            // produced so far become the length, and the work buffers are dropped
                            // because no further block is decoded.
                            count = 0;

                            // Determine stream length.
                            if (this.length < 0)
                            {
                                this.length = this.position;
                            }

                            // Release buffers.
                            this.oldStreamBuffer = null;
                            this.patchStreamBuffer = null;
                            this.controlBuffer = null;

                            break;
                        default:
                            throw new InvalidPatchDataException(this, Resources.Invalid_patch_state + this.state.ToString());
                    }

                    // Only states that moved data advance the caller's offset, the remaining count
                    // and the stream position.
                    if (currentTransferLength > 0)
                    {
                        result += currentTransferLength;
                        this.position += currentTransferLength;
                        offset += currentTransferLength;
                        count -= currentTransferLength;
                    }
                }
            }
            catch (InvalidPatchDataException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an IO error from either stream, is wrapped as
                // InvalidPatchDataException carrying its type name and message, with the original
                // as the inner exception.
                string msg = ex.GetType().Name + " while reading binary patch data: " + ex.Message;
                throw new InvalidPatchDataException(this, msg, ex);
            }

            return result;
        }

        /// <summary>
        /// Ensures buffer holds at least newSize bytes. A null buffer gets the default 65536 bytes;
        /// otherwise the length doubles until it reaches newSize, e.g. 65536 needing 200000 grows
        /// to 131072 and then 262144. Array.Resize keeps the existing contents, and a size above
        /// Streams.Extensions.MaxByteArrayLength throws InvalidDataException.
        /// </summary>
        private static void CheckBufferCapacity(ref byte[] buffer, int newSize)
        {
            if (buffer == null || buffer.Length < newSize)
            {
                if (buffer == null)
                {
                    // Default size.
                    newSize = 65536;
                }
                else
                {
                    // Grow buffer.
                    int minimumSize = buffer.Length;
                    while (minimumSize < newSize)
                    {
                        minimumSize *= 2;
                    }

                    newSize = minimumSize;
                }

                // Limit maximum size.
                if (newSize > Streams.Extensions.MaxByteArrayLength)
                {
                    throw new InvalidDataException("Invalid binary patch buffer size: " + newSize.ToString());
                }

                Array.Resize(ref buffer, newSize);
            }
        }
    } // Type
} // Namespace
