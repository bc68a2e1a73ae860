using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Extensions = Renvinex.Utilities.Collections.Extensions;
using SSGlobals = Garmevan.StoragePlatform.StorageServer.SSGlobals;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Restore
{
	public class RestorePusher : BaseClientRequest
	{
		private RestoreEntry resumeEntry;
		private IndexEntry resumeIndexEntry;
		private long dataSent;
		private DataIndex dataIndex;

		// Lists of backup sets, included files, excluded files passed in
		// Performance: Avoid continually looking up properties dictionary
		private readonly List<string> dirs;
		private readonly List<string> excFiles;
		private readonly List<string> incFiles;
		private readonly string resumeFileName;
		private readonly long resumePos;
		private readonly bool useCompression;

		private static readonly StringComparer comparer = StringComparer.Ordinal;

		public RestorePusher(Interface.IClientProxy client, IClientRequest request)
			: base(client, request)
		{
			LogContext["color"] = Globals.BaseSettings.RestoreColor;

			activityType = ActivityType.TransferFiles;

			ProhibitedConcurrentTasks.Add(ActivityType.GarbageCollection);
			ProhibitedConcurrentTasks.Add(ActivityType.BlockLevelReclamation);

			// Compression is on unless the property is exactly "false"; a missing property leaves
			// it on.
			useCompression = request.Properties.GetValueOrDefault("compression") != "false";

			dirs = CSV.CSVtoList<string>(request.Properties.GetValueOrDefault("dirs"));
			for (int i = 0; i < dirs.Count; i++)
			{
				// Trailing separators are removed so that directory names match what
				// GetDirectoryNameAnyPlatform returns in ShouldRestore.
				dirs[i] = dirs[i].TrimEnd(Storage.PathSeparators);
			}

			incFiles = CSV.CSVtoList<string>(request.Properties.GetValueOrDefault("incFiles"));
			excFiles = CSV.CSVtoList<string>(request.Properties.GetValueOrDefault("excFiles"));
			resumeFileName = request.Properties.GetValueOrDefault("resumeEntry");
			if (!resumeFileName.IsNullOrEmpty())
				resumePos = long.Parse(request.Properties.GetValueOrDefault("resumePos"));

			// Ordinal sorting is required because ShouldRestore uses BinarySearch with the same
			// comparer.
			dirs.Sort(comparer);
			incFiles.Sort(comparer);
			excFiles.Sort(comparer);
		}

		public override string GetTaskDescription() => Properties.Resources.Push_Restore;

		public override void Execute()
		{
			base.Execute();
			message = Properties.Resources.Push_Restore;

			var compressionStr = useCompression ? Properties.Resources.on : Properties.Resources.off;
			LogInfo(Properties.Resources.Compression_x + compressionStr);

			var backupDate = Dates.UnixToDateTime(Client.IOStream.ReadInt64());

			LogDebug("Included files: {0}", incFiles.Count);
			LogDebug("Excluded files: {0}", excFiles.Count);
			LogDebug("Directories: {0}", dirs.Count);

			if (!CheckBOMode())
				return;

			var backupInfo = BackupInfo.FindBackup(BackupDir, backupDate, false, false);
			if (backupInfo == null)
			{
				// Check whether this is HSM
				string hsmDir = GetHsmAccountDir();
				if (hsmDir != null)
				{
					// If the account has no matching backup, the HSM account's backups are
					// searched, and the task switches to that account directory only when a match
					// is found.
					backupInfo = BackupInfo.FindBackup(hsmDir.CombinePath("Backups"), backupDate);
					if (backupInfo != null)
						SwitchToHsmAccountDir(hsmDir);
				}

				if (backupInfo == null)
				{
					LogError(Properties.Resources.There_is_no_backup_matching_date_x, backupDate);
					return;
				}
			}

			var backupFile = BackupDir.CombinePath(backupInfo.FileName);

			Client.StartBusyLoop(CancellationTokenSource);
			var totalCount = 0;
			RestoreEntries restoreEntries = null;
			try
			{
				restoreEntries = new RestoreEntries(AccountDir, null, dataKey);

				foreach (var metaEntry in Index.GetEntriesFromClientIndex(backupFile, dataKey, true, true, throwOnCorruption: false, selector: ShouldRestore))
				{
					if (!(metaEntry.Entry is LogicalFileEntry lfe))
					{
						// Entries that are not logical files still count toward the total sent to
						// the client, but get no restore entry.
						totalCount++;
						continue;
					}
					var entry = new RestoreEntry(lfe.Thumbprint);
					restoreEntries.Add(entry);

					// ShouldRestore runs as the filter just before this entry is produced, so a
					// non-null resumeIndexEntry means this entry is the resume file; it is cleared
					// so only that one entry gets the resume position.
					if (resumeIndexEntry != null)
					{
						resumeEntry = entry;
						resumeEntry.ResumePosition = resumePos;
						resumeIndexEntry = null;
					}
				}

				message = Properties.Resources.Loading_data_index;

				dataIndex = GetValidDataIndex(nameof(RestorePusher));

				// Setting this flag will cause the datafile and data stream handles
				// to be closed when they're no longer in use.
				if (UsingHsmAccountDir)
					dataIndex.ReleaseImmediately = true;

				restoreEntries.BuildChains(dataIndex, this, CancellationTokenSource.Token, Request.ProtocolVersion < 57, throwOnCorruption: false, asyncStreams: SSGlobals.Settings.RestoreAsyncStreamsEnabled);

				// When every small file's data is already cached, the data index is no longer
				// needed and is released early.
				if (restoreEntries.CachedAllSmallFiles)
				{
					dataIndex.Dispose();
					dataIndex = null;
				}

				message = Properties.Resources.Sorting_restore_entries;

				totalCount += restoreEntries.Count;
				// The sort lets the send loop find entries by binary search on thumbprint; with
				// zero or one entry it can be skipped.
				if (totalCount > 1)
					restoreEntries.Sort((x, y) => x.Thumbprint.CompareTo(y.Thumbprint));
			}
			catch
			{
				restoreEntries?.DisposeEntries();
				dataIndex?.Dispose();
				dataIndex = null;
				throw;
			}
			finally
			{
				Client.StopBusyLoop();
			}

			var totalSize = restoreEntries.TotalSize;

			// Send the total size of the data to the client.
			Client.IOStream.WriteInt64(totalSize);

			// Send the number of entries to the client.
			Client.IOStream.WriteInt32(totalCount);

			var fileCountStr = totalCount.QuantStr(Properties.Resources.file);

			LogInfo(Properties.Resources.Sending_x_totaling_y, fileCountStr,
				totalSize.ToSizeStringTrimmed());

			dataPosition = 0;
			message = string.Format(Properties.Resources.Sending_x, fileCountStr);

			showProgressSpeed = true;
			var taskCompleted = false;

			var filesSent = 0;
			StartProgress(totalSize, false, null, true);
			try
			{
				var v = Index.GetVersionForClient(Request.Version);
				LogTrace("Sending {0} files using v{1} index format", totalCount, v);

				RestoreEntry currentEntry = null;

				Index.SaveToClientStream(
					Index.GetEntriesFromClientIndex(backupFile, dataKey, true, true, true, selector: ShouldRestore),
					v,
					Client.IOStream,
					true,
					true,
					(metaEntry, stream) =>
					{  // ... before index entry
						if (!(metaEntry.Entry is LogicalFileEntry fileEntry))
							return true;

						var sortedIndex = restoreEntries.FindInSortedList(re => fileEntry.Thumbprint.CompareTo(re.Thumbprint));
						if (sortedIndex < 0)
						{
							currentEntry = null;
							// The before-entry callback returning false leaves currentEntry null,
							// so the after-entry callback sends no data for this file.
							LogDebug("Entry not found in sorted list {0}", sortedIndex);
							return false;
						}
						currentEntry = restoreEntries[sortedIndex];

						if (currentEntry.DataFile == null)
						{
							int j;

							// If we haven't found a DataFile for this entry, look for duplicates.  FileEntry thumbprints use the first dual-hash,
							// so two files with the same content will have the same thumbprint even though they're not exact duplicates.
							// Look forwards and backwards for a duplicate.
							for (j = sortedIndex - 1; currentEntry.DataFile == null && j >= 0; j--)
							{
								if (!restoreEntries[j].Thumbprint.Equals(fileEntry.Thumbprint))
									break;

								currentEntry = restoreEntries[j];
							}

							if (currentEntry.DataFile == null)
							{
								for (j = sortedIndex + 1; currentEntry.DataFile == null && j < restoreEntries.Count; j++)
								{
									if (!restoreEntries[j].Thumbprint.Equals(fileEntry.Thumbprint))
										break;

									currentEntry = restoreEntries[j];
								}

								if (currentEntry.DataFile == null)
								{
									LogWarn(Properties.Resources.Duplicate_file_content_was_not_found_for_x, metaEntry.PathData);
									return false;
								}

								LogDebug("Duplicate file content was found for {0}", fileEntry);
							}
						}

						// Resume entries must not use async streams because we need to skip to the resume position.
						if (currentEntry.DataFile.AsyncStreamsEnabled && currentEntry == resumeEntry && !currentEntry.DataFile.IsPatch)
							currentEntry.DataFile.AsyncStreamsEnabled = false;

						// Zero-size thumbprints have no data stream, so LocalSize is set to zero
						// without opening one.
						fileEntry.LocalSize = currentEntry.Thumbprint.Size > 0 ? currentEntry.DataFile.GetDataStreamForReading().Length : 0;
						return true;
					},
					(metaEntry, stream) =>
					{
						if (!(metaEntry.Entry is LogicalFileEntry fe))
							return true;

						// If we didn't find this entry when previously iterating through the index, don't send it.
						if (currentEntry == null)
						{
							LogWarn(Properties.Resources.Unable_to_send_data_for_unknown_file_entry);
							return true;
						}

						if (currentEntry.Thumbprint.Size == 0)
						{
							LogTrace("Completed {0}", fe);
							filesSent++;

							// An empty file gets a single zero byte instead of a patch indicator
							// and data.
							stream.WriteByte(0);

							if (Request.ProtocolVersion >= 55)
							{
								LogTrace("Sending EOF token");
								stream.WriteByte(2);
							}

							// Returning false stops the index iteration once every counted file
							// has been sent.
							return filesSent < totalCount;
						}

						Stream dataStream = null;
						Stream writeStream = null;
						var disposeWriteStream = true;
						bool isPatch;
						try
						{
							if (dataIndex != null)
								currentEntry.DataFile.SyncChainWithDataIndexEntry(dataIndex);

							dataStream = currentEntry.DataStream;

							isPatch = currentEntry.MustDecompressSource;

							// Send patch file indicator byte
							stream.Write(new[] { isPatch ? (byte)'p' : (byte)'f' });

							if (Logger.IsTraceEnabled)
							{
								var patchStr = isPatch ? Properties.Resources.patch : "full";
								LogTrace("Sending {0} file with stream length {1}: {2}, path = {3}", patchStr, dataStream.Length - dataStream.Position, fe, metaEntry.PathData);
							}

							if (currentEntry == resumeEntry)
							{
								LogInfo("Resuming file from offset {0} of {1}", resumePos.ToSizeStringTrimmed(), currentEntry.DataStream.Length.ToSizeStringTrimmed());

								if (isPatch)
									Client.StartBusyLoop(CancellationTokenSource);

								try
								{
									// A patch stream may take a long time to skip because it has
									// to be decompressed up to the resume position, so the busy
									// loop keeps the client waiting meanwhile.
									dataStream.Skip(resumePos);
								}
								finally
								{
									if (isPatch)
										Client.StopBusyLoop(false);
								}

								LogInfo("Resume position reached");
							}

							// NOTE: With a anything but the early legacy clients,
							// the "isPatch" flag only indicates to the client that
							// this is a ChunkedCompressionStreamGen1 stream and
							// DataLength should be used to separate chunk streams.
							// The client does not need to the source file.
							if (isPatch)
							{
								// Legacy clients (build 10 - 12? - 54) only know
								// how to read ChunkedCompressionStreamGen1 streams
								// with the binary differences.  Send an all-zero
								// first segment, which will never be valid as a
								// data segment with the BO2 schema.
								LogTrace("Writing end-of-waitloop");
								// This zero byte goes out before any segmented or compressed data,
								// so the client sees it first.
								stream.WriteByte(0);
							}

							writeStream = stream;

							if (isPatch && Request.ProtocolVersion >= 55)
							{
								// Wrap the segmented stream where the first segment
								// is a single byte, non-zero header.  This allows
								// the client to distinguish between patch indicator
								// bytes and the first segment of a ChunkedCompressionStream,
								// while also allowing the main server thread to write
								// patch bytes while this stream operates on a separate
								// thread.  This avoids a race condition where an
								// evicted asynchronous data stream may wait indefinitely
								// for a not-yet-sent patch indicator byte.
								var header = new byte[]{ 1 };
								var keepaliveHeader     = new byte[]{ 0 };
								var keepaliveInterval   = TimeSpan.FromSeconds(5);

								writeStream = new SegmentStream(writeStream, SegmentHeaderFormat.ZeroInt32, true)
								{
									WritePreamble = header,
									WriteIntervalElapsed = ss =>
									{
										try
										{
											lock (ss.WriteLock)
											{
												// A keep-alive is written only when no other write
												// has happened within the interval; taking the write
												// lock keeps it from interleaving with data
												// segments.
												if (ss.InnerStream == null || ss.TimeSinceLastWrite < keepaliveInterval)
													return;

												LogDebug("Sending keep-alive segment");
												ss.InnerStream.Write(keepaliveHeader);
											}
										}
										catch (Exception e)
										{
											LogDebug("Error in keep-alive timer: " + e.Message);
											// A failed keep-alive means the connection is
											// unusable, so the whole task is terminated.
											Terminate(false);
										}
									},
									WriteInterval = keepaliveInterval
								};

								// The segment stream wraps the client stream and is disposed in
								// the finally block to end its segments, while the client stream
								// stays open.
								disposeWriteStream = false;
							}

							// Protocols below 57 always get compression format 2; newer ones use
							// the configured format.
							var compressionFormat = (CompressionFormat)(byte)(Request.ProtocolVersion < 57 ? 2 : SSGlobals.Settings.RestoreCompressionFormat);

							// If not using DecompressingStream on client, don't need to compress the patch unless we're given a source
							if (isPatch && useCompression)
							{
								// Performance: Wrapping the output in a 64K buffer means we do far fewer
								// system calls, which has a dramatic effect on performance.
								writeStream = writeStream.Buffer(false, 64 * 1024).Compress(disposeWriteStream, compressionFormat);

								// Performance: Sending multi-file chunks to the client lets it dynamically optimise
								// decompression.
								if (writeStream is ChunkedCompressionStreamGen1 ccs)
								{
									ccs.ThreadCount = SSGlobals.Settings.RestoreCompressionThreads;
									// Chunk format 1 is sent to protocols below 60 and format 2
									// from 60 on.
									ccs.Version = (byte)(Request.ProtocolVersion < 60 ? 1 : 2);
								}
								
								disposeWriteStream = false;
							}

							// Stream to the client until this file is restored.
							var oldPos = dataPosition;
							dataStream.CopyTo(writeStream, delegate(long bytesCopied, long bytesTotal)
							{
								// dataPosition keeps growing across files, for example 10 MB sent
								// before plus 3 MB copied gives 13 MB; returning false stops the
								// copy once the task is terminated.
								dataPosition = oldPos + bytesCopied;
								return !Terminated;
							});

							LogTrace("Copied {0} bytes to client", dataStream.Position);

							filesSent++;
							message = string.Format(Properties.Resources.Sending_x_files_y_remaining, fileCountStr, (totalCount - filesSent).ToString("N0"));
							// dataSent is only updated after a whole file is copied, so a file cut
							// off partway is not counted.
							dataSent = dataPosition;
						}
						finally
						{
							if (dataStream != null)
							{
								LogTrace("Closing input stream");
								dataStream.Dispose();
							}

							if (writeStream != null && !disposeWriteStream)
							{
								LogTrace("Closing output stream");
								writeStream.Dispose();
							}
						}

						if (isPatch && useCompression && !Terminated && Request.ProtocolVersion <= 54)
						{
							stream.Flush();
							LogTrace("Reading acknowledgement byte from client");
							// Protocols up to 54 wait for one acknowledgement byte per compressed
							// patch before moving on.
							stream.ReadByte();
						}

						if (isPatch && Request.ProtocolVersion >= 55)
						{
							LogTrace("Sending EOF token");
							// From protocol 55 on, each patch file ends with the EOF token 2, the
							// same token sent after an empty file.
							stream.WriteByte(2);
						}

						currentEntry.Dispose();
						return filesSent < totalCount && !Terminated;
					}
				);

				if (!Terminated)
				{
					try
					{
						// The client sends a final string once it has all the files; reading it
						// keeps the connection open until then.
						var clientResponse = Client.IOStream.ReadString();
						LogTrace("Client response: {0}", clientResponse);
					}
					catch (Exception e)
					{
						// If the task has completed and the client has sent the log file, this can fail.  Don't
						// show this as an error to the user.
						LogException(LogLevel.Debug, e.Message, e);
					}
				}

				taskCompleted = true;
			}
			finally
			{
				if (restoreEntries != null)
					restoreEntries.DisposeEntries();

				if (dataIndex != null)
				{
					dataIndex.Dispose();
					dataIndex = null;
				}

				var eventTime = DateTime.UtcNow;
				LogInfo(Properties.Resources.x_files_y_restored_in_z, filesSent.QuantStr(Properties.Resources.file), dataSent.ToSizeString(),
					GetProgressTimeAndSpeed(ProgressStartTime, eventTime, dataSent, false));

				// Elapsed time is at least one second, so the fallback rate never divides by zero.
				var elapsedSeconds = Math.Max(eventTime.Subtract(ProgressStartTime).TotalSeconds, 1);
				var ssEventManager = ssFactory.CreateEventManager();
				ssEventManager.QueueEvent(new RestoreEventArgs
				{
					AccountGuid    = Request.AccountGuid,
					AccountId      = accountSettings?.AccountId,
					GroupId        = accountSettings?.GroupId,
					BytesSentPerSec = BytesPerSec == 0 ? (long)(dataSent / elapsedSeconds) : BytesPerSec,
					ClientAddress  = Globals.CallContext.RemoteAddress,
					FilesSending   = filesSent,
					RestoreType    = (int)RestoreType.Normal,
					RestoreCompleted = taskCompleted,
					SizeSending    = dataSent,
					Duration       = eventTime - TaskStartTime
				});
			}

			message = Properties.Resources.Finished_restoring_files;

			StopProgress();
		}

		/// <summary>
		/// Evaluates an index entry to determine whether it should be restored.
		/// </summary>
		/// <remarks>This function assumes that the include and exclude lists
		/// are sorted and unique.</remarks>
		private bool ShouldRestore(IndexMetaEntry metaEntry)
		{
			if (metaEntry.Entry == null)
				return false;

			if (metaEntry.Entry.EntryType == IndexEntryType.Delta)
				return false;

			if (metaEntry.PathData == null)
				throw new ArgumentNullException(nameof(metaEntry));

			var path = metaEntry.PathData;
			// The resume file is always restored, whatever the include and exclude lists say, and
			// is recorded so the loading loop can mark it.
			if (resumeFileName != null && path.Equals(resumeFileName))
			{
				resumeIndexEntry = metaEntry.Entry;
				return true;
			}

			// If the file itself is in the included list, return true immediately
			var index = incFiles.BinarySearch(path, comparer);
			// Explicitly included files take priority over both the exclude list and the directory
			// list.
			if (index >= 0)
				return true;

			// If the file is in the excluded list, return false immediately with no
			// further filtering.
			index = excFiles.BinarySearch(path, comparer);
			if (index >= 0)
				return false;

			// Otherwise, return true if the directory is included.  If it is, and the
			// the file is not in the excluded list, it will be included.
			var dir = path.GetDirectoryNameAnyPlatform();
			// Only the file's own directory is matched, so a file in a subfolder of a listed
			// directory is restored only if that subfolder is listed too.
			return dirs.BinarySearch(dir, comparer) >= 0;
		}
	}
}
