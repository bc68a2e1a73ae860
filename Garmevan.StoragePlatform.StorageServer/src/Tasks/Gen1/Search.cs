/*
 * Serves a client's file search: it reads a semicolon-separated list of name/value options, drops
 * backups outside an optional date range, and runs each remaining backup index through
 * FileMatches. Matching entries go into an LZ4-compressed temporary file, which is then copied to
 * the client. FileMatches is the filter handed to the index reader, and it also counts every entry
 * it sees in itemPosition; Execute reports that count as the number of entries scanned. Matches
 * add up across backups, and the scan stops once a positive limit is reached. The results are
 * buffered before sending so their full length is known for progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1
{
	public class Search : BaseClientRequest
	{
		private string searchMask;
		private bool casesensitive;
		private bool allFiles;

		public Search(IClientProxy client, IClientRequest request) : base(client, request)
		{
			LogContext["color"] = Globals.BaseSettings.SearchColor;
			this.activityType = ActivityType.ActivitySearch;
			this.ProhibitedConcurrentTasks.Add(ActivityType.ActivityDeduplicate);
			this.ProhibitedConcurrentTasks.Add(ActivityType.ActivityClientCopy);
		}

		protected override bool ShouldVerifyDiskCapacity()
		{
			return false;
		}

		public override void Execute()
		{
			base.Execute();
			this.SetMessageAndLog(Properties.Resources.Searching_for_files, new string[0]);
			string searchSpec = this.Client.IOStream.ReadString(SegmentHeaderFormat.Int16);
			this.LogDebug("Search spec received: {0}", new object[]
			{
				searchSpec
			});
			// Keys are matched case-insensitively. Only the presence of the casesensitive key
			// matters; its value is never read.
			Dictionary<string, string> search = searchSpec.GetLines(';').ToNameValueList(StringComparer.OrdinalIgnoreCase);
			int limit;
			// A limit that is missing or cannot be parsed becomes -1. Any limit of zero or below
			// means no limit.
			if (!int.TryParse(search.GetValueOrDefault("limit", "-1"), out limit))
			{
				limit = -1;
			}
			this.casesensitive = search.ContainsKey("casesensitive");
			string startdateStr = search.GetValueOrDefault("startdate", string.Empty);
			DateTime? startDate = Search.ParseDate(startdateStr);
			this.LogDebug("startDate = {0}", new object[]
			{
				startDate
			});
			string enddateStr = search.GetValueOrDefault("enddate", string.Empty);
			DateTime? endDate = Search.ParseDate(enddateStr);
			// An end date given as a plain day is moved to midnight of the next day, so the whole
			// named day falls inside the range. A date with a time part is used exactly as given.
			if (endDate != null && enddateStr.IndexOf(char.Parse("T")) < 0)
			{
				endDate = new DateTime?(endDate.Value.AddDays(1.0));
			}
			this.LogDebug("endDate = {0}", new object[]
			{
				endDate
			});
			this.searchMask = search["search"];
			this.LogDebug("Search mask: " + this.searchMask);
			// The mask is lowercased here so that it compares equal with the paths FileMatches
			// lowercases.
			if (!this.casesensitive)
			{
				this.searchMask = this.searchMask.ToLowerInvariant();
			}
			// An empty mask, "*" or "*.*" sets allFiles, which lets FileMatches accept any file or
			// image without running the pattern matcher.
			this.allFiles = (this.searchMask.IsNullOrEmpty() || this.searchMask == "*.*" || this.searchMask == "*");
			int totalMatches = 0;
			List<BackupInfo> searchBackups = BackupInfo.GetBackups(this.BackupDir, null, false, false, false, true, false);
			// The range is applied only when both dates are present; a single date has no effect.
			if (startDate != null && endDate != null)
			{
				// Kept backups satisfy startDate <= Date < endDate.
				int removed = searchBackups.RemoveAll((BackupInfo info) => info.Date < startDate || info.Date >= endDate);
				this.LogDebug("Removed {0} backups with info.Date < {1} or info.Date >= {2}", new object[]
				{
					removed,
					startDate,
					endDate
				});
			}
			// The entry serialization format is chosen from the version in the client's request.
			byte indexVersion = Index.GetVersionForClient(this.Request.Version);
			string tempDir = this.AccountDir.CombinePaths("Temp");
			Directory.CreateDirectory(tempDir);
			string tempFile = tempDir.CombinePath("Search.Results");
			// DeleteOnClose removes the buffered results when this block ends. FileShare.Read lets
			// the file be opened for reading elsewhere while it is being written.
			using (SafeFileStream result = new SafeFileStream(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 65536, FileOptions.DeleteOnClose))
			{
				this.Client.StartBusyLoop(this.CancellationTokenSource);
				long totalEntries;
				try
				{
					this.message = string.Format(Properties.Resources.Searching_through_x, searchBackups.Count.QuantStr(Properties.Resources.backup_index, "es"));
					base.StartClientIndexProgress(searchBackups, true);
					using (WrapperStream toClient = result.Compress(true, CompressionFormat.LZ4, null).AsyncWrite(false, -1L, false))
					{
						// The stream starts with the magic number and the byte 1, then holds each
						// backup's entries, and ends with -1.
						toClient.WriteInt32(FILE_SEARCH_MAGIC);
						toClient.WriteByte(1);
						foreach (BackupInfo backup in searchBackups)
						{
							this.LogDebug("Searching through backup index {0}", new object[]
							{
								backup
							});
							string backupIndexFile = this.BackupDir.CombinePath(backup.FileName);
							IEnumerable<IndexMetaEntry> metaEntries = Index.GetEntriesFromClientIndex(backupIndexFile, this.dataKey, true, true, true, false, (IndexMetaEntry metaEntry) => this.FileMatches(metaEntry), new Action<long, long>(base.ClientIndexProgress));
							bool dateWritten = false;
							// This local counter starts at the running total so that the limit
							// applies across all backups. For example, with limit 10 and 8 earlier
							// matches, the 9th match returns true and the 10th returns false.
							int matches = totalMatches;
							Index.SaveToClientStream(metaEntries, indexVersion, toClient, true, false, delegate(IndexMetaEntry metaEntry, Stream stream)
							{
								// The first callback for a backup writes that backup's date as a
								// Unix time only once, ahead of its entries.
								if (!dateWritten)
								{
									stream.WriteInt64(backup.Date.ToUnix());
									dateWritten = true;
								}
								return true;
							}, delegate(IndexMetaEntry metaEntry, Stream stream)
							{
								matches++;
								return limit <= 0 || matches < limit;
							});
							totalMatches = matches;
							// When the limit is reached, the loop skips any backups that remain.
							if (limit > 0 && totalMatches >= limit)
							{
								break;
							}
						}
						toClient.WriteInt64(-1L);
					}
					// FileMatches increments itemPosition for every entry it is given, so this is
					// the number of entries scanned rather than the number of matches.
					totalEntries = this.itemPosition;
					base.StopProgress();
				}
				finally
				{
					// The busy loop is stopped in finally, so it ends even when the scan throws.
					this.Client.StopBusyLoop(true);
				}
				base.LogInfo(Properties.Resources.Found_x_matches_in_y_entries, new object[]
				{
					totalMatches.QuantStr(Properties.Resources.match, "es"),
					totalEntries.ToString("N0")
				});
				if (totalMatches > 0)
				{
					this.SetMessageAndLog(Properties.Resources.Sending_x_to_client, new string[]
					{
						totalMatches.QuantStr("match", "es")
					});
				}
				base.StartProgress(result.Length, false, null, true);
				// The file was just written, so it is rewound to the start before being copied.
				result.Position = 0L;
				result.CopyTo(this.Client.IOStream, delegate(long bytesCopiedSoFar, long bytesTotal)
				{
					this.dataPosition = bytesCopiedSoFar;
					return !this.Terminated;
				});
				base.StopProgress();
			}
		}

		private bool FileMatches(IndexMetaEntry metaEntry)
		{
			// The count is taken before any filtering, so non-file entries are counted too.
			this.itemPosition += 1L;
			IndexEntryType? indexEntryType = (metaEntry.Entry == null) ? null : new IndexEntryType?(metaEntry.Entry.EntryType);
			// Entries with no Entry are rejected, and so are all types other than File and Image.
			if (indexEntryType == null || (indexEntryType != null && indexEntryType.GetValueOrDefault() != IndexEntryType.File && indexEntryType.GetValueOrDefault() != IndexEntryType.Image))
			{
				return false;
			}
			if (this.allFiles)
			{
				return true;
			}
			string target = metaEntry.PathData;
			if (!this.casesensitive)
			{
				target = target.ToLowerInvariant();
			}
			return PatternMatcher.Matches(this.searchMask, target, true);
		}

		private static DateTime? ParseDate(string value)
		{
			if (value.IsNullOrEmpty())
			{
				return null;
			}
			// A value containing 'T' is read in the sortable "s" form; any other value must be
			// exactly yyyyMMdd. Both forms are taken as UTC, and ParseExact throws on text that
			// does not match.
			string format = (value.IndexOf(char.Parse("T")) >= 0) ? "s" : "yyyyMMdd";
			return new DateTime?(DateTime.ParseExact(value, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal));
		}

		private const int FILE_SEARCH_MAGIC = 872146;
	}
}
