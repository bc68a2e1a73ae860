/*
 * Manages one container file that packs many small files as length-prefixed segments, with an
 * optional 17-byte header segment at offset 0 that holds an end-of-content pointer. Appends and
 * copies seek to the end of content, grow the file in preallocated chunks, write the segment and
 * advance the in-memory pointer. Until Flush or Dispose writes the real value, the header on disk
 * holds -1 ("indeterminate"), and Flush also writes a filler segment over any preallocated tail.
 * Reads go by offset (the "volume id") through ReadSmallFile, or in order through
 * ReadAllSmallFiles, which skips damaged areas with FindNextValidDataFileSegment and reports them.
 * The container stream doubles as the lock for work on one file, while a static lock orders copies
 * between containers.
 */
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    public class SmallFileContainer : IDisposable
    {
        /// <summary>
        /// Used only in the trace message on Dispose; it stays null when the instance wraps an
        /// existing FileStream.
        /// </summary>
        private readonly string dataFolder;
        /// <summary>
        /// Also serves as the lock object for every read, write and seek, because all operations
        /// share this stream's single position.
        /// </summary>
        private FileStream containerStream;
        /// <summary>
        /// Set only while ReadAllSmallFiles is enumerating, so that SegmentIsCorrupt can reposition
        /// the walk past a corrupt area; it is null at other times.
        /// </summary>
        private SegmentStream currentSegmentStream;
        /// <summary>
        /// Null means the end of content is unknown, either because there is no header yet or
        /// because the stream cannot be read. In that case SeekToEndOfContent falls back to the
        /// file length and PreAllocateChunks does nothing.
        /// </summary>
        private long? endOfContentPointer;
        /// <summary>
        /// Static, so copies between any containers in the process are serialized, whichever
        /// container is the source or the target.
        /// </summary>
        private static readonly object targetStreamLock = new object();
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Upper bound that ReadSmallFile accepts for a segment's length prefix; the default of
        /// 134217728 bytes (128 MiB) applies when the app setting is absent.
        /// </summary>
        internal static readonly long MaxSmallFileSize = Renvinex.Utilities.Settings.AppDotConfig.GetAppSetting("MaxSmallFileSize", 134217728);

        /// <summary>
        /// Kept so that ReplaceContainerWithTargetFile can reopen the file with the same buffer
        /// size; any value under 512 is replaced by the configured default when the file is opened.
        /// </summary>
        private readonly int readBufferSize;
        /// <summary>
        /// The setting is in megabytes and is converted to bytes here, so 64 gives 67108864. A
        /// value of zero or less turns preallocation off.
        /// </summary>
        private readonly long preAllocationChunkSize = SSGlobals.Settings.PreAllocationChunkSizeMB * 1024 * 1024;

        /// <summary>
        /// Wraps a stream that is already open; readBufferSize and dataFolder stay at their
        /// defaults, and the pointer is read from the file only if the stream is readable.
        /// </summary>
        public SmallFileContainer(FileStream fileStream)
        {
            containerStream = fileStream;
            CheckEndOfContentPointer();
        }

        /// <summary>
        /// Opens or creates the container file. Non-read modes leave the position at the end of the
        /// file.
        /// </summary>
        public SmallFileContainer(string dataFolder, FileAccess fileAccess, long initialFileAllocationLength = 0, string fileName = "SmallFiles.A5Files", int readBufferSize = 0)
        {
            this.readBufferSize = readBufferSize;
            this.dataFolder = dataFolder;
            containerStream = GetSmallFileContainerStream(Formatting.CombinePath(dataFolder, fileName), fileAccess, readBufferSize);
            try
            {
                if (initialFileAllocationLength > 0)
                {
                    // On an empty file this writes the 17-byte header and sets the pointer. On an
                    // existing non-empty file the pointer has not been loaded yet, so the
                    // PreAllocateChunks call that follows does nothing.
                    SeekToEndOfContent(this);
                    PreAllocateChunks(containerStream, initialFileAllocationLength);
                }

                CheckEndOfContentPointer();
            }
            catch (Exception)
            {
                // Ensure we do not leave the stream open anywhere if we fail to allocate our chunks
                containerStream.Dispose();
                // Rethrows the original exception after the stream has been released, so a failed
                // constructor leaves no open file handle.
                throw;
            }
        }

        /// <summary>
        /// Records whether or not the container has a positive end of content pointer.
        /// If it is missing we need to iterate all segments to find the content length.
        /// </summary>
        public bool HasEndOfContentPointer
        {
            get { return endOfContentPointer.HasValue; }
        }

        /// <summary>
        /// Records whether or not the container has an indeterminate end of content pointer (a segment value = -1).
        /// When an indeterminite end of content pointer is present appending small files becomes easier as we can
        /// keep writing content and changing the container length without incrementing the end of content until we reach
        /// a finalized state. When in this state reading the end of content (via property GetContentSize) will assume the
        /// file length is the end of the container.
        /// </summary>
        public bool HasInderminateEndOfContentPointer { get; private set; }

        /// <summary>
        /// Loads the pointer only once. A write-only stream cannot read the header, so the pointer
        /// stays null.
        /// </summary>
        private void CheckEndOfContentPointer()
        {
            if (endOfContentPointer == null)
            {
                endOfContentPointer = containerStream.CanRead ? GetEndOfContentFromFile() : null;
            }
        }

        /// <summary>
        /// Returns null when the file is empty, when the first segment is not a header or when it
        /// cannot be read. For an indeterminate (-1) header it returns the current file length and
        /// sets HasInderminateEndOfContentPointer.
        /// </summary>
        private long? GetEndOfContentFromFile()
        {
            if (containerStream.Length <= 0)
            {
                return null;
            }

            byte[] buffer = null;
            try
            {
                long dataLength;
                // The header is read like any other segment. Its 9 data bytes are the 255 marker
                // followed by the 8-byte pointer, which is why the test needs more than 8 bytes
                // and a first byte of 255.
                buffer = ReadSmallFile(0, out dataLength);
                if (dataLength > 8 && buffer[0] == 255)
                {
                    long endOfContent = ByteOrderConverter.ToInt64(buffer, 1);
                    if (endOfContent < 0)
                    {
                        logger.Debug("SmallFileContainer has an indeterminate EndOfContentPointer");
                        HasInderminateEndOfContentPointer = true;
                        return containerStream.Length;
                    }

                    return endOfContent;
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "End of content pointer is corrupt. " + e.Message);
                return null;
            }
            finally
            {
                if (buffer != null)
                {
                    // ReadSmallFile hands out a pooled buffer, and the caller has to give it back.
                    Renvinex.Utilities.GCUtils.BufferManager.ReturnBuffer(buffer);
                }
            }

            return null;
        }

        public FileStream Stream
        {
            get { return containerStream; }
        }

        /// <summary>
        /// Maps the requested access to a share mode. A reader lets others read and write, while a
        /// writer lets others only read. Any other FileAccess value throws.
        /// </summary>
        private static FileStream GetSmallFileContainerStream(string filePath, FileAccess access, int readBufferSize = 0)
        {
            if (filePath.IsNullOrEmpty())
            {
                throw new ArgumentException(filePath);
            }

            FileShare fileShare;
            switch (access)
            {
                case FileAccess.Read:
                    fileShare = FileShare.ReadWrite;
                    break;
                case FileAccess.Write:
                    fileShare = FileShare.Read;
                    break;
                case FileAccess.ReadWrite:
                    fileShare = FileShare.Read;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("access");
            }

            // Creates the parent folder first so that OpenOrCreate can succeed on a new account
            // folder.
            Storage.FileSystem.CreateDirectory(filePath.GetParentDir());
            if (readBufferSize < 512)
            {
                readBufferSize = SSGlobals.Settings.SmallFileContainerReadBufferSize;
            }

            var fileStream = Storage.FileSystem.OpenFile(filePath, FileMode.OpenOrCreate,
                access, fileShare,
                FileOptions.SequentialScan,
                false,
                readBufferSize);
            if (access != FileAccess.Read)
            {
                // Writers start at the end of the file; readers stay at 0.
                fileStream.Seek(0, SeekOrigin.End);
            }

            return fileStream;
        }

        public long GetSizeOnDisk()
        {
            return containerStream.Length;
        }

        /// <summary>
        /// Falls back to the physical length when no pointer is known, so preallocated padding then
        /// counts as content.
        /// </summary>
        public long GetContentSize()
        {
            return endOfContentPointer ?? containerStream.Length;
        }

        /// <summary>
        /// Appends the segment found at volumeId in this container to the end of targetContainer,
        /// copying its length prefix and its data unchanged. It returns the offset of the new
        /// segment in the target and reports the data length through length.
        /// </summary>
        public long CopyFile(long volumeId, SmallFileContainer targetContainer, out long length)
        {
            // Locks are taken in a fixed order: first the static lock, then the target stream,
            // then the source stream. The static lock keeps two opposite copies from acquiring the
            // two stream locks in reverse order.
            lock (targetStreamLock)
            lock (targetContainer.containerStream)
            {
                SeekToEndOfContent(targetContainer);
                long volumeIdToAppendTo = targetContainer.containerStream.Position;
                lock (containerStream)
                {
                    // volumeId must point at a length prefix; the 8 bytes read here leave the
                    // source positioned at the start of the data, which is where CopyTo starts.
                    containerStream.SeekExactly(volumeId);
                    length = containerStream.ReadInt64();

                    PreAllocateChunks(targetContainer.containerStream, volumeIdToAppendTo + length);

                    targetContainer.containerStream.WriteInt64(length);
                    containerStream.CopyTo(targetContainer.containerStream, length);
                }

                // The segment takes its length prefix plus its data, so a 1000-byte payload moves
                // the target pointer forward by 1008.
                IncrementEndOfContent(targetContainer, length + 8);

                return volumeIdToAppendTo;
            }
        }

        /// <summary>
        /// Positions the stream where the next segment belongs and returns that offset. It uses the
        /// pointer when one is known, otherwise the end of a non-empty file, and on an empty file
        /// it first writes a new header so the first segment lands at 17.
        /// </summary>
        private static long SeekToEndOfContent(SmallFileContainer container)
        {
            if (container.endOfContentPointer.HasValue)
            {
                container.containerStream.SeekExactly(container.endOfContentPointer.Value);
            }
            else if (container.containerStream.Length > 0)
            {
                container.containerStream.Seek(0, SeekOrigin.End);
            }
            else
            {
                container.endOfContentPointer = GetMetaSize();
                WriteEndOfContent(container);
            }

            return container.containerStream.Position;
        }

        /// <summary>
        /// Moves the pointer forward in memory only. On the first increment after a finalized
        /// header, it writes -1 into the header on disk and flushes, so a crash before the next
        /// Flush leaves a header that readers treat as "use the file length". Later increments skip
        /// the disk write until WriteEndOfContent finalizes the header again.
        /// </summary>
        private static void IncrementEndOfContent(SmallFileContainer container, long incrementValue)
        {
            if (container.endOfContentPointer.HasValue)
            {
                // When no pointer is known nothing is tracked, and appends rely on the file length
                // instead.
                container.endOfContentPointer += incrementValue;

                // Update the end of content - but if its an indeterminate value then 
                // keep it that way until it can be finalized
                if (!container.HasInderminateEndOfContentPointer)
                {
                    logger.Debug("Writing indeterminate EndOfContentPointer to SmallFileContainer");

                    var containerStream = container.containerStream;
                    containerStream.SeekExactly(0);
                    // GetMetaSize() - 8 = 9 is the header segment's own length prefix: 1 marker
                    // byte plus the 8-byte pointer.
                    containerStream.WriteInt64(GetMetaSize() - 8);
                    containerStream.WriteByte(255);
                    containerStream.WriteInt64(-1);
                    containerStream.Flush(true);
                    container.HasInderminateEndOfContentPointer = true;
                }
            }
        }

        /// <summary>
        /// Writes the real pointer into the header and clears the indeterminate flag. It does
        /// nothing when the pointer is unknown.
        /// </summary>
        private static void WriteEndOfContent(SmallFileContainer container)
        {
            logger.Debug("Writing EndOfContentPointer to SmallFileContainer");

            if (container.endOfContentPointer.HasValue)
            {
                var containerStream = container.containerStream;
                containerStream.SeekExactly(0);
                containerStream.WriteInt64(GetMetaSize() - 8);
                containerStream.WriteByte(255);
                containerStream.WriteInt64(container.endOfContentPointer.Value);
                container.HasInderminateEndOfContentPointer = false;

                // 1 extra byte is needed to protect us from stream termination at end of file
                var trailingLength = container.Stream.Length - container.endOfContentPointer.Value;
                // Any preallocated space past the content is turned into one filler segment whose
                // first data byte is 0, so a sequential reader can step over it as a single
                // segment instead of meeting zeros. For example, a 1000-byte file with the pointer
                // at 900 has 100 trailing bytes, which gives a prefix of 92 followed by a 0 byte.
                // At 9 bytes or fewer there is no room for a prefix plus a byte, so nothing is
                // written.
                if (trailingLength > 9)
                {
                    containerStream.SeekExactly(container.endOfContentPointer.Value);
                    containerStream.WriteInt64(trailingLength - 8);
                    containerStream.WriteByte(0);
                }
            }
        }

        /// <summary>
        /// Copies every data-file segment of this container to the end of targetContainer and skips
        /// the header, filler and other segment kinds. Monitor locks are re-entrant, so taking
        /// targetStreamLock again in the inner block and in AppendSegmentDirectly does not block
        /// the same thread.
        /// </summary>
        public void CopyAll(SmallFileContainer targetContainer)
        {
            lock (targetStreamLock)
            lock (containerStream)
            {
                containerStream.SeekExactly(0);
                lock (targetStreamLock)
                {
                    // ReadAllSmallFiles runs lazily and repositions this stream itself, so the
                    // source lock has to stay held for the whole enumeration.
                    foreach (var smallFileSegment in ReadAllSmallFiles().Where(s => s.GetVersion() == SmallFileSegmentVersion.DataFile))
                    {
                        AppendSegmentDirectly(targetContainer, smallFileSegment);
                    }
                }
            }
        }

        /// <summary>
        /// Writes an already-read segment's data behind a fresh length prefix. On an empty target
        /// the write happens at the stream's current position with no header, and because the
        /// pointer is still null the increment that follows does nothing.
        /// </summary>
        private void AppendSegmentDirectly(SmallFileContainer targetContainer, SmallFileSegment segment)
        {
            lock (targetStreamLock)
            {
                if (targetContainer.containerStream.Length > 0)
                {
                    SeekToEndOfContent(targetContainer);
                }

                targetContainer.containerStream.WriteInt64(segment.DataLength);
                // The data length is cast to int, so this path relies on segments having been read
                // into a single buffer, which CreateSmallFileSegment limits to the maximum array
                // length.
                targetContainer.containerStream.Write(segment.DataBuffer, 0, (int)segment.DataLength);
                var segmentLength = 8 + segment.DataLength;
                IncrementEndOfContent(targetContainer, segmentLength);
            }
        }

        /// <summary>
        /// Writes one data-file segment at the end of content: an 8-byte length, a version byte of
        /// 1, a hash-length byte, the hash, an 8-byte content length, and then the content. It
        /// returns the offset of the length prefix, which is the volume id that callers later pass
        /// to ReadSmallFile or DeleteSmallFile.
        /// </summary>
        public long AppendSmallFile(Stream contentStream, byte[] hashForFileName)
        {
            // Only the bytes from the stream's current position onward are stored.
            var contentLength = contentStream.Length - contentStream.Position;
            var hashFileNameLength = 2 + hashForFileName.Length + 8;
            var hashFileName = new byte[hashFileNameLength];
            hashFileName[0] = 1; // Version is always 1 for datafiles
            hashFileName[1] = (byte)hashForFileName.Length;
            Buffer.BlockCopy(hashForFileName, 0, hashFileName, 2, hashForFileName.Length);
            ByteOrderConverter.ToBytes(contentLength, hashFileName, hashFileNameLength - 8);
            // For a 40-byte hash and 1000 bytes of content, the header is 2 + 40 + 8 = 50 bytes,
            // the segment data is 1050 bytes and the whole segment is 1058 bytes including the
            // prefix.
            var segmentDataLength = hashFileNameLength + contentLength;
            var segmentLength = segmentDataLength + 8;
            long segmentOffset;

            lock (containerStream)
            {
                segmentOffset = SeekToEndOfContent(this);
                // Grows the file before writing, so the file length is already rounded up to a
                // chunk boundary when the data goes in.
                PreAllocateChunks(containerStream, segmentOffset + segmentLength);
                containerStream.WriteInt64(segmentLength - 8);

                containerStream.Write(hashFileName, 0, hashFileNameLength);
                if (contentStream is MemoryStream ms)
                {
                    // For a MemoryStream the underlying array is written directly from its current
                    // position, which avoids a copy; the cast to int limits this path to content
                    // under 2 GB.
                    containerStream.Write(ms.GetBuffer(), (int)ms.Position, (int)contentLength);
                }
                else
                {
                    contentStream.CopyTo(containerStream, contentLength);
                }

                // The pointer is advanced only after all bytes have been written, while still
                // inside the lock, so no concurrent append can claim the same offset.
                IncrementEndOfContent(this, segmentLength);
            }
            if (logger.IsTraceEnabled)
            {
                logger.Trace("Appended small file {0} at offset {1}", Storage.GetBucketFileName(hashForFileName), segmentOffset);
            }

            return segmentOffset;
        }

        /// <summary>
        /// Rounds the required length up to a whole number of chunks and extends the file only when
        /// it is too short and the pointer is known. For example, with 64 MiB chunks a need of
        /// 100,000,000 bytes gives ceil(1.49) = 2 chunks, or 134217728 bytes.
        /// </summary>
        private void PreAllocateChunks(FileStream fileStream, long newTotalLength)
        {
            if (preAllocationChunkSize > 0 && endOfContentPointer.HasValue && fileStream.Length < newTotalLength)
            {
                if ((newTotalLength % preAllocationChunkSize) == 0)
                {
                    fileStream.SetLength(newTotalLength);
                }
                else
                {
                    fileStream.SetLength((long)Math.Ceiling((double)newTotalLength / preAllocationChunkSize) * preAllocationChunkSize);
                }
            }
        }

        /// <summary>
        /// The old segment is only marked deleted and stays in the file; the new content always
        /// goes to the end, so the returned offset differs from volumeIdToOverwrite.
        /// </summary>
        public long OverwiteInContainer(Stream contentStream, byte[] hashForFileName, long volumeIdToOverwrite)
        {
            DeleteSmallFile(volumeIdToOverwrite);
            return AppendSmallFile(contentStream, hashForFileName);
        }

        /// <summary>
        /// Marks a segment as deleted in place by zeroing the first 4 bytes of its data. Its
        /// version byte then becomes 0, so GetHashesOfFilesInContainer no longer reports it. If
        /// lengthToDelete is given it first overwrites the length prefix; otherwise it reads the
        /// prefix only to step past it.
        /// </summary>
        public void DeleteSmallFile(long volumeIdToDelete, long lengthToDelete = 0)
        {
            if (volumeIdToDelete < 0 || lengthToDelete < 0)
            {
                throw new ArgumentException("volumeIdToDelete and lengthToDelete must be positive");
            }

            lock (containerStream)
            {
                containerStream.SeekExactly(volumeIdToDelete);
                if (lengthToDelete <= 0)
                {
                    containerStream.ReadInt64();
                }
                else
                {
                    containerStream.WriteInt64(lengthToDelete);
                }
                containerStream.WriteInt32(0);
            }
        }

        /// <summary>
        /// Cuts the file at the given offset. The pointer is moved there only if one was known, and
        /// the header on disk changes only on the next Flush.
        /// </summary>
        public void Truncate(long positionToTruncateAt)
        {
            lock (containerStream)
            {
                if (endOfContentPointer != null)
                {
                    endOfContentPointer = positionToTruncateAt;
                }
                containerStream.SetLength(positionToTruncateAt);
            }
        }

        /// <summary>
        /// Reads all segments of the container. Corrupt areas are skipped by moving on to the next valid segment,
        /// recording the volume Id of each corrupt area and the volume Id where the following valid segment starts.
        /// </summary>
        /// <param name="corruptSections">List to collect corrupt sections</param>
        public IEnumerable<SmallFileSegment> ReadAllSmallFiles(List<KeyValuePair<long, long>> corruptSections = null)
        {
            lock (containerStream)
            {
                try
                {
                    // Skips the 17-byte header when a pointer is known; without one, segment 0 is
                    // read as ordinary data.
                    containerStream.SeekExactly(endOfContentPointer == null ? 0 : GetMetaSize());
                    currentSegmentStream = new SegmentStream(containerStream, SegmentHeaderFormat.Default, leaveInnerStreamOpen: true, startAsClosed: true);

                    SmallFileSegment prevSegment = null;

                    while (true)
                    {
                        var volumeId = containerStream.Position;
                        KeyValuePair<long, long> corruptSection;
                        try
                        {
                            // A header that cannot be parsed is handled by SegmentIsCorrupt, which
                            // moves both streams to the next segment it can validate, so the loop
                            // simply continues from there.
                            if (!currentSegmentStream.MoveToNextSegment()) break;
                        }
                        catch (Exception e)
                        {
                            if (prevSegment == null)
                            {
                                logger.Debug("Small file segment is corrupt at offset {0} of {1}. {2}", volumeId, GetContentSize(), e.Message);
                                corruptSection = SegmentIsCorrupt(volumeId);
                            }
                            else
                            {
                                logger.Debug("Small file segment is corrupt at offset {0} of {1} with next segment starting at {2}. {3}", prevSegment.VolumeId, GetContentSize(), prevSegment.NextVolumeId, e.Message);
                                // Both branches record the same section starting at volumeId;
                                // prevSegment only changes what gets logged.
                                corruptSection = SegmentIsCorrupt(volumeId);
                            }
                            corruptSections?.Add(corruptSection);
                            continue;
                        }

                        SmallFileSegment segment;
                        try
                        {
                            segment = CreateSmallFileSegment(currentSegmentStream);
                            // Null marks the end of content (a zero length at or past
                            // GetContentSize), so the walk stops there.
                            if (segment == null) break;
                        }
                        catch (Exception e)
                        {
                            if (prevSegment == null)
                            {
                                logger.Debug(e, "Unable to create small file segment. It is corrupt at offset {0} of {1}. {2}", volumeId, GetContentSize(), e.Message);
                                corruptSection = SegmentIsCorrupt(volumeId);
                            }
                            else
                            {
                                logger.Debug(e, "Unable to create small file segment. It is corrupt at offset {0} of {1} with next segment starting at {2}. {3}", prevSegment.VolumeId, GetContentSize(), prevSegment.NextVolumeId, e.Message);
                                corruptSection = SegmentIsCorrupt(volumeId);
                            }
                            corruptSections?.Add(corruptSection);
                            continue;
                        }
                        // A segment whose stated end lies past the physical file was cut short by
                        // a partial write, so it is reported as corrupt and not yielded.
                        if (containerStream.Length < segment.NextVolumeId)
                        {
                            logger.Debug("Small file contains a partial segment at offset {0} of {1} with next segment starting at {2}", segment.VolumeId, containerStream.Length, segment.NextVolumeId);
                            prevSegment = segment;
                            corruptSection = SegmentIsCorrupt(volumeId);
                            corruptSections?.Add(corruptSection);
                            continue;
                        }

                        yield return segment;
                        prevSegment = segment;
                    }
                }
                finally
                {
                    currentSegmentStream?.Dispose();
                    currentSegmentStream = null;
                }
            }
        }

        /// <summary>
        /// Returns a section whose key is the corrupt offset and whose value is the offset of the
        /// next segment that FindNextValidDataFileSegment can validate. The value is the content
        /// size when no such segment exists. The search starts at the container stream's current
        /// position.
        /// </summary>
        public KeyValuePair<long, long> SegmentIsCorrupt(long corruptSegmentVolumeId)
        {
            lock (containerStream)
            {
                //there might be more than one corrupt section (I mean why stop at one right?) So hence 64KB is the best case.
                var nextGoodSegment = FindNextValidDataFileSegment(65536);
                if (nextGoodSegment == null)
                {
                    // There is no segment after the corruption
                    return new KeyValuePair<long, long>(corruptSegmentVolumeId, GetContentSize());
                }

                var corruptSection = new KeyValuePair<long, long>(corruptSegmentVolumeId, nextGoodSegment.VolumeId);

                if (currentSegmentStream != null)
                {
                    // Exception thrown in the middle of dealing with a segment, so move to the start of the corrupt area 
                    // and let the next MoveToNextSegment go to the next valid segment whose position has been captured
                    // by FindNextValidDataFileSegment
                    var volumeId = Math.Min(currentSegmentStream.Length, corruptSection.Value - corruptSection.Key);
                    currentSegmentStream.SetLength(volumeId);
                    currentSegmentStream.SeekExactly(volumeId);
                    containerStream.SeekExactly(nextGoodSegment.VolumeId);
                }

                return corruptSection;
            }
        }
        
        /// <summary>
        /// Reads the data of the segment the segment stream has just opened into a fresh pooled
        /// buffer, which then belongs to the returned segment. It returns null at the end of
        /// content, and it throws on zero or negative lengths and on lengths too large for one
        /// array.
        /// </summary>
        private SmallFileSegment CreateSmallFileSegment(SegmentStream segmentStream)
        {
            var length = segmentStream.Length;
            if (length <= 0 || length > Renvinex.Utilities.Streams.Extensions.MaxByteArrayLength)
            {
                if (length == 0 && containerStream.Position >= GetContentSize())
                {
                    return null;
                }

                throw new ArgumentException("Invalid segment data length");
            }

            var segmentLength = (int)segmentStream.Length;
            var buffer = Renvinex.Utilities.GCUtils.BufferManager.TakeBuffer(segmentLength);
            try
            {
                // Assumes the container sits right after the 8-byte length prefix, so the segment
                // begins 8 bytes back and the next one begins length bytes ahead.
                var volumeId = containerStream.Position - 8;
                var nextvolumeId = containerStream.Position + segmentStream.Length;

                if (endOfContentPointer.HasValue && volumeId > containerStream.Length)
                {
                    return null;
                }

                // The data is read into one pooled buffer, then copied into a second pooled buffer
                // for the segment; the first buffer goes back to the pool in the finally block.
                segmentStream.ReadBytes(ref buffer, 0, segmentLength);

                SmallFileSegment smallfileSegment = new SmallFileSegment
                {
                    VolumeId = volumeId,
                    NextVolumeId = nextvolumeId,
                    DataLength = segmentStream.Length,
                    DataBuffer = Renvinex.Utilities.GCUtils.BufferManager.TakeBuffer(segmentLength)
                };

                Buffer.BlockCopy(buffer, 0, smallfileSegment.DataBuffer, 0, segmentLength);
                return smallfileSegment;
            }
            finally
            {
                Renvinex.Utilities.GCUtils.BufferManager.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Reads the segment at volumeId and returns its data in a pooled buffer, with the valid
        /// byte count reported through dataLength. The caller has to return the buffer to the pool.
        /// A failed seek, an unreadable prefix, a negative length or one above MaxSmallFileSize
        /// raises InvalidDataException.
        /// </summary>
        public byte[] ReadSmallFile(long volumeId, out long dataLength, string fileName = null)
        {
            lock (containerStream)
            {
                // A seek past the end of a FileStream does not fail, so this check mostly catches
                // a negative volumeId or a stream that cannot seek.
                if (containerStream.Seek(volumeId, SeekOrigin.Begin) != volumeId)
                {
                    throw new InvalidDataException(fileName == null ? Resources.Unable_to_seek_to_offset_x_within_small_file_container.FormatWith(volumeId) : Resources.Unable_to_seek_to_offset_x_within_small_file_container_to_load_y.FormatWith(volumeId, fileName));
                }
                try
                {
                    dataLength = containerStream.ReadInt64();
                }
                catch (Exception e)
                {
                    throw new InvalidDataException(Resources.Unable_to_read_small_file_at_offset_x.FormatWith(volumeId), e);
                }
                if (dataLength < 0)
                {
                    throw new InvalidDataException(Resources.Unable_to_read_small_file_with_length_x_at_offset_y.FormatWith(dataLength, volumeId));
                }
                if (dataLength > MaxSmallFileSize)
                {
                    throw new InvalidDataException(Resources.Excessive_small_file_length_x_found_at_offset_y.FormatWith(dataLength, volumeId));
                }
                var buffer = Renvinex.Utilities.GCUtils.BufferManager.TakeBuffer((int)dataLength);
                try
                {
                    containerStream.ReadBytes(ref buffer, 0, (int)dataLength);
                }
                catch (Exception e)
                {
                    throw new InvalidDataException(Resources.Unable_to_read_small_file_with_length_x_at_offset_y.FormatWith(dataLength, volumeId), e);
                }
                return buffer;
            }
        }

        /// <summary>
        /// Collects the hash stored in each data-file segment; HashComparer.Instance decides which
        /// byte arrays count as duplicates in the set.
        /// </summary>
        public HashSet<byte[]> GetHashesOfFilesInContainer()
        {
            return
                new HashSet<byte[]>(ReadAllSmallFiles()
                    .Select(f =>
                    {
                        // Only data file segments carry a hash
                        if (f.DataBuffer[0] != 1) return null;
                        // The layout is the one AppendSmallFile writes: the version at index 0,
                        // the hash length at index 1 and the hash starting at index 2.
                        var hashLength = f.DataBuffer[1];
                        var hash = new byte[hashLength];
                        Buffer.BlockCopy(f.DataBuffer, 2, hash, 0, hashLength);
                        return hash;
                    }).Where(f => f != null), HashComparer.Instance);
        }

        /// <summary>
        /// Flushes first so that a writable container leaves a finalized pointer and filler segment
        /// on disk, then releases the stream.
        /// </summary>
        public void Dispose()
        {
            if (containerStream.CanWrite)
            {
                Flush();
            }

            long length = 0;

            // The length is read only when tracing is on, and a failure to read it is logged, not
            // thrown, so Dispose still reaches the final Dispose call.
            if (logger.IsTraceEnabled)
            {
                lock (containerStream)
                {
                    try
                    {
                        length = containerStream.Length;
                    }
                    catch (Exception e)
                    {
                        logger.Debug(e, e.Message);
                    }
                }
            }
            if (logger.IsTraceEnabled)
            {
                logger.Trace("Disposed {0} byte small file container for account {1}", length, dataFolder);
            }
            containerStream.Dispose();
        }

        /// <summary>
        /// Swaps the file on disk for the file at newContainerPath while keeping the same path and
        /// access mode. It flushes and closes the current stream first so the move can replace the
        /// file, then reopens it and reloads the pointer from the new file's header.
        /// </summary>
        public void ReplaceContainerWithTargetFile(string newContainerPath)
        {
            lock (containerStream)
            {
                if (containerStream.CanWrite)
                {
                    Flush();
                }

                var currentPath = containerStream.Name;
                // Derives the access mode from what the old stream allowed, so a read-only
                // container reopens read-only and a writer reopens as a writer.
                var accessMode = FileAccess.Read;
                if (containerStream.CanRead)
                {
                    accessMode = containerStream.CanWrite ? FileAccess.ReadWrite : FileAccess.Read;
                }
                else if (containerStream.CanWrite)
                {
                    accessMode = FileAccess.Write;
                }

                containerStream.Dispose();
                Storage.FileSystem.MoveFileAndReplaceTarget(newContainerPath, currentPath, true);
                containerStream = GetSmallFileContainerStream(currentPath, accessMode, readBufferSize);
                endOfContentPointer = containerStream.CanRead ? GetEndOfContentFromFile() : null;
            }
        }

        /// <summary>
        /// Scans forward from the current position for the data file start code. When the code is found,
        /// the area shortly before it is read back to try to locate a valid segment.
        /// </summary>
        public SmallFileSegment FindNextValidDataFileSegment(int bufferSize = 65536)
        {
            lock (containerStream)
            {
                var sequenceToStartCode = new byte[8];
                ByteOrderConverter.ToBytes(4698736853888145930ul, sequenceToStartCode, 0);
                var matchedSequenceBytes = 0;
                byte[] pooledBuffer = null;

                while (true)
                {
                    if (pooledBuffer != null)
                    {
                        Renvinex.Utilities.GCUtils.BufferManager.ReturnBuffer(pooledBuffer);
                    }
                    // Buffers under 128 bytes are plain arrays, while larger ones come from the
                    // pool and are returned before the next read and on every exit.
                    var Buffer = bufferSize < 128 ? new byte[bufferSize] : Renvinex.Utilities.GCUtils.BufferManager.TakeBuffer(bufferSize);
                    pooledBuffer = bufferSize < 128 ? null : Buffer;
                    // bufferSize now holds the number of bytes actually read, which both limits
                    // the loop below and sets the size of the next read.
                    bufferSize = containerStream.ReadGreedy(Buffer, 0, Buffer.Length);

                    if (bufferSize <= 0)
                    {
                        if (pooledBuffer != null)
                        {
                            Renvinex.Utilities.GCUtils.BufferManager.ReturnBuffer(pooledBuffer);
                        }
                        return null;
                    }
                    for (var i = 0; i < bufferSize; i++)
                    {
                        var currentByte = Buffer[i];
                        // The full code was matched on the previous bytes, so this branch runs at
                        // the byte after it, which may be the first byte of the next chunk.
                        if (matchedSequenceBytes == sequenceToStartCode.Length)
                        {
                            var currentPosition = containerStream.Position;
                            int lookBehind = 100;
                            // Position - bufferSize is the file offset of this chunk's start.
                            // Adding i gives the current byte, and stepping back 8 for the code
                            // and 8 more gives the 8-byte content-length field assumed to sit just
                            // before the code. For example, a 512-byte read that ends at 1512 with
                            // i = 40 gives 1512 - 512 + 40 - 16 = 1024.
                            long contentLengthIndex = containerStream.Position - bufferSize + i - sequenceToStartCode.Length - 8;
                            // Steps back another 100 bytes, which is enough to hold the length
                            // prefix, version, hash-length byte and a hash of up to 41 bytes
                            // before the content-length field. The offset is clamped at the start
                            // of the file.
                            long offset = Math.Max(contentLengthIndex - lookBehind, 0);
                            containerStream.SeekExactly(offset);

                            var backwardBuffer = containerStream.ReadBytes((int)Math.Min(128, containerStream.Length));

                            if (TryGetSmallFileSegment(backwardBuffer, offset, contentLengthIndex, out var segment))
                            {
                                if (pooledBuffer != null)
                                {
                                    Renvinex.Utilities.GCUtils.BufferManager.ReturnBuffer(pooledBuffer);
                                }
                                return segment;
                            }

                            // A rejected candidate restores the read position, so the rest of the
                            // current chunk is scanned as if nothing had happened.
                            containerStream.SeekExactly(currentPosition);
                            matchedSequenceBytes = 0;
                        }
                        else if (currentByte == sequenceToStartCode[matchedSequenceBytes])
                        {
                            matchedSequenceBytes++;
                        }
                        else
                        {
                            matchedSequenceBytes = 0;
                            if (currentByte == sequenceToStartCode[0]) //in case this byte matches the first byte of the expected pattern
                            {
                                matchedSequenceBytes++;
                            }
                        }
                    }
                }
            }
        }

        public void SetEndOfContentPointer(long? endOfContent)
        {
            endOfContentPointer = endOfContent;
        }

        /// <summary>
        /// Looks backwards from the content-length field at startcontentLengthIndex for a version
        /// byte whose hash length would end exactly at that field. If one fits, it opens a segment
        /// there and validates it. Continuing the example with offset 924 and field index 100, a
        /// 40-byte hash puts the version at i = 58, because 58 + 1 + 40 = 99, so the segment would
        /// start at 58 - 8 + 924 = 974.
        /// </summary>
        private bool TryGetSmallFileSegment(byte[] backwardBuffer, long offset, long startcontentLengthIndex, out SmallFileSegment segment)
        {
            lock (containerStream)
            {
                segment = null;
                // The content-length value is read once; every candidate position is checked
                // against this same value.
                var contentLength = ByteOrderConverter.ToInt64(backwardBuffer, (int)(startcontentLengthIndex - offset));

                for (long i = startcontentLengthIndex - offset; i >= 0; i--)
                {
                    var version = backwardBuffer[i];
                    if (version == 1 || version == 2)
                    {
                        var hashLength = backwardBuffer[i + 1];

                        if (i + 1 + hashLength == startcontentLengthIndex - offset - 1)
                        {
                            var streamIndex = i - 8 + offset;
                            containerStream.SeekExactly(streamIndex);

                            SegmentStream segmentStream = null;

                            try
                            {
                                // Opening the segment stream parses the 8-byte length prefix at
                                // streamIndex, so a prefix that cannot be parsed throws and the
                                // next i is tried.
                                segmentStream = new SegmentStream(containerStream, SegmentHeaderFormat.Default, startAsClosed: true);

                                if (!IsSegmentValid(version, hashLength, contentLength, segmentStream.Length))
                                {
                                    logger.Trace($"Segment is invalid. Version: {version} HashLength: {hashLength} ContentLength: {contentLength} SegmentLength {segmentStream.Length}");
                                    continue;
                                }

                                segment = CreateSmallFileSegment(segmentStream);
                            }
                            catch (Exception e)
                            {
                                logger.Trace($"Tested a possible Data File segment at position {streamIndex}, which was not valid. {e.Message}");
                                continue;
                            }
                            finally
                            {
                                segmentStream?.Dispose();
                            }

                            // A candidate is rejected when it has no data or when it would run
                            // past the end of content.
                            if (segment is null || GetContentSize() < segment.NextVolumeId) continue;

                            return true;
                        }
                    }
                }

                segment = null;
                return false;
            }
        }

        /// <summary>
        /// A candidate is accepted only with version 1 or 2, content that fits inside the segment,
        /// and a hash length of 41, 40 or 24 bytes.
        /// </summary>
        private bool IsSegmentValid(byte version, byte hashLength, long contentLength, long segmentLength)
        {
            if (version != 1 && version != 2)
            {
                return false;
            }

            if (contentLength > segmentLength)
                return false;

            int[] hashLengths = { 41, 40, 24 };
            return hashLengths.Contains(hashLength);
        }

        /// <summary>
        /// Writes the current pointer into the header, which ends any indeterminate state, and then
        /// forces the file to disk through Flush(true).
        /// </summary>
        public void Flush()
        {
            lock (containerStream)
            {
                WriteEndOfContent(this);
                containerStream.Flush(true);
            }
        }
        /// <summary>
        /// Estimates the space a stored instance occupies: 10 bytes for the length prefix plus the
        /// version and hash-length bytes, the hash, 8 bytes for the content-length field, a fixed
        /// extra overhead and the local size. That gives 227 + LocalSize for a compound hash and 82
        /// + LocalSize otherwise.
        /// </summary>
        public static long CalculateSegmentSize(InstanceEntry instanceEntry)
        {
            int HashLength;
            int HashOverhead;

            if (instanceEntry.Thumbprint.IsCompoundHash)
            {
                HashLength = 41;
                HashOverhead = 128 + 40;
            }
            else
            {
                HashLength = 40;
                HashOverhead = 24;
            }

            return 10 + HashLength + 8 + HashOverhead + instanceEntry.LocalSize;
        }

        /// <summary>
        /// 17 bytes: the header's 8-byte length prefix, the 255 marker byte and the 8-byte
        /// end-of-content value.
        /// </summary>
        public static long GetMetaSize()
        {
            return 17;
        }
    }
}
