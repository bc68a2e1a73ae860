using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Streams;
using System;
using System.IO;

namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// Sets -of-bytes stream for presenting changes over an existing stream.
    /// </summary>
    /// <remarks>
    /// Chunks are presented either as new data from the patch stream or new data that already exists in
    /// the old stream.
    /// </remarks>
    public sealed class DeltaBlockingPatchStream : BasePatchStream
    {
        private readonly long blockSize;
        private long bytesLeft;

        /// <summary>
        /// Used primarily to efficiently track seek progress of the underlying original data stream.
        /// </summary>
        private long oldStreamPos;
        private DeltaBlockingPatchState state;

        /// <summary>
        /// Create an instance indicating the original data and the patch data.
        /// </summary>
        /// <exception cref="System.IO.IOException">Underlying IO exception.</exception>
        /// <exception cref="InvalidPatchDataException">The patch data is malformed or not suitable for the original data.</exception>
        public DeltaBlockingPatchStream(System.IO.Stream oldStream, System.IO.Stream patchStream)
            : this(oldStream, false, patchStream, false)
        {
        }

        /// <summary>
        /// Create an instance indicating the original data and the patch data.
        /// </summary>
        /// <exception cref="System.IO.IOException">Underlying IO exception.</exception>
        /// <exception cref="InvalidPatchDataException">The patch data is malformed or not suitable for the original data.</exception>
        public DeltaBlockingPatchStream(System.IO.Stream oldStream, bool leaveOldStreamOpen, System.IO.Stream patchStream, bool leavePatchStreamOpen) : base(oldStream, leaveOldStreamOpen, patchStream, leavePatchStreamOpen)
        {
            try
            {
                // Read header
                int format = this.PatchStream.ReadUInt8();
                this.blockSize = this.PatchStream.ReadInt32();
            }
            catch (Exception)
            {
                // Clean up.
                if (!leavePatchStreamOpen && (patchStream != null))
                {
                    patchStream.Close();
                }

                if (!leaveOldStreamOpen && (oldStream != null))
                {
                    oldStream.Close();
                }

                throw;
            }
        }

        /// <inheritdoc/>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;

            try
            {
                while (count > 0)
                {
                    int read = 0;
                    switch (this.state)
                    {
                        case DeltaBlockingPatchState.AtStartOfBlock:
                            DeltaBlockingPatchState blockType = (DeltaBlockingPatchState)this.PatchStream.ReadUInt8();
                            switch (blockType)
                            {
                                case DeltaBlockingPatchState.Copying:
                                    long oldSeekPos = this.blockSize * this.PatchStream.ReadInt32();
                                    this.bytesLeft = this.blockSize * this.PatchStream.ReadInt32();

                                    // Try even smaller steps if needed...
                                    this.oldStreamPos += this.OldStream.Skip(oldSeekPos - this.oldStreamPos, true);
                                    if (this.oldStreamPos != oldSeekPos)
                                    {
                                        this.oldStreamPos += this.OldStream.Skip(oldSeekPos - this.oldStreamPos, false);
                                    }

                                    if (this.oldStreamPos != oldSeekPos)
                                    {
                                        throw new InvalidPatchDataException(this, string.Format(Resources.Premature_end_of_old_stream_seeking_reached_position_x_instead_of_y, this.oldStreamPos.ToString("N0"), oldSeekPos.ToString("N0")));
                                    }

                                    this.state = blockType; // Use existing data from old stream!
                                    break;
                                case DeltaBlockingPatchState.Inserting:
                                    this.bytesLeft = this.PatchStream.ReadInt32();
                                    this.state = blockType; // Use patch stream.
                                    break;
                                case DeltaBlockingPatchState.AtEndOfStream:
                                    this.state = blockType;
                                    break;
                                default:
                                    throw new InvalidPatchDataException(this, Resources.Invalid_patch_instruction + blockType.ToString());
                            }
                            break;
                        case DeltaBlockingPatchState.Copying:
                            read = this.OldStream.Read(buffer, offset, (int)Math.Min(count, this.bytesLeft));
                            if (read == 0 && this.bytesLeft > 0)
                            {
                                // Should not come here if expected compare value is suitable...
                                if (this.bytesLeft >= this.blockSize)
                                {
                                    throw new InvalidPatchDataException(this, string.Format(Resources.Premature_end_of_old_stream_expecting_x_bytes_to_still_be_available, this.bytesLeft.ToString("N0")));
                                }

                                // Otherwise, we may actually have exhausted remains of the stream.
                                this.bytesLeft = 0;
                            }
                            else
                            {
                                this.oldStreamPos += read;
                            }

                            break;
                        case DeltaBlockingPatchState.Inserting:
                            read = this.PatchStream.Read(buffer, offset, (int)Math.Min(count, this.bytesLeft));
                            if (read == 0 && this.bytesLeft > 0)
                            {
                                throw new InvalidPatchDataException(this, string.Format(Resources.Premature_end_of_patch_stream_expecting_x_bytes_to_still_be_available, this.bytesLeft.ToString("N0")));
                            }

                            break;
                        case DeltaBlockingPatchState.AtEndOfStream: // Read() returns early.
                            count = 0;
                            break;
                        default:
                            throw new InvalidPatchDataException(this, Resources.Invalid_patch_state + this.state.ToString());
                    }

                    if (read > 0)
                    {
                        offset += read;
                        count -= read;
                        this.bytesLeft -= read;
                        total += read;
                    }

                    if (this.bytesLeft == 0 && this.state != DeltaBlockingPatchState.AtEndOfStream)
                    {
                        this.state = DeltaBlockingPatchState.AtStartOfBlock;
                    }
                }
            }
            catch (InvalidPatchDataException) // Does not require further encapsulation.
            {
                throw;
            }
            catch (Exception ex)
            {
                string msg = $"{ex.GetType().Name} while reading delta-blocked patch data: {ex.Message}";
                throw new InvalidPatchDataException(this, msg, ex);
            }

            // Update pointers and "return".
            this.position += total;

            // Bring any unaffected data into old pointer, just in case we've got partial efficiency coming...
            if (this.KeepOldStreamPositionInSync && this.oldStreamPos < this.position)
            {
                this.oldStreamPos += this.OldStream.Skip(this.position - this.oldStreamPos, false);
            }

            return total;
        }
    } // Type
} // Namespace
