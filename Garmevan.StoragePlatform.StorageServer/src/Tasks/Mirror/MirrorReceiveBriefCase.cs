using System;
using System.IO;
using System.Collections.Generic;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Properties;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
	/// <summary>
	/// Receive of Brief-Case files during Mirror from the Server side.
	/// </summary>
	public class MirrorReceiveBriefCase : Base
	{
		private readonly SegmentStream dataStream;
		private string receivePath;


		//-----------------------------------------------------------------------------------
		// CTOR
		//-----------------------------------------------------------------------------------
		public MirrorReceiveBriefCase(Stream stream)
		{
			LogContext["color"] = BaseSettings.MirrorColor;
			activityType = ActivityType.Mirror;

			// Progress is driven by bytes read from the underlying stream, so dataPosition counts
			// raw transfer bytes including segment headers.
			ByteCounterStream byteCountStream = new ByteCounterStream(stream, false) { OnProgress = UpdateProgress };
			dataStream = new SegmentStream(byteCountStream, SegmentHeaderFormat.Bits24);

			showProgressSpeed = true;
			ProhibitedConcurrentTasks.Add(ActivityType.BriefCaseCollector);
			ProhibitedConcurrentTasks.Add(ActivityType.Backup);
			ProhibitedConcurrentTasks.Add(ActivityType.BriefCaseMaintenance);
		}


		//-----------------------------------------------------------------------------------
		protected override void UpdateProgress(ByteCounterStream sender)
		{
			dataPosition = sender.BytesRead;
		}


		//-----------------------------------------------------------------------------------
		private static bool IsInsideFolder(string folder, string path)
		{
			// A trailing separator is forced onto the root so that a sibling such as "BriefCase2"
			// does not match the prefix "BriefCase".
			string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? @"." : folder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// Both paths are made absolute first, so ".." segments in a received name are resolved
			// before the prefix test.
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}


		//--------------------------------------------------------------------------------------------------
		// Execute - perform the receive-and-write operation.
		//--------------------------------------------------------------------------------------------------
		/// <summary>
		/// The header that begins the segment contains/specifies the details of the file that
		/// the sender is sending. The data contents of the segment are [currently] unused.
		///
		/// We must parse this and do the following:
		/// (1) receive the file, writing it into the folder specified.
		/// (2) set the file's LastWriteTime to the value specified.
		///
		/// Important: since this file is destined for the Brief-Case folder which may be
		/// copied to the user at ANY time, we should write the file with a different name
		/// and move it to the Brief-Case process at the end. This will avoid the system
		/// copying it incorrectly before the LastWriteTime is set (if we set the date first, then
		/// write the file, the write will increase the date).
		/// </summary>
		public override void Execute()
		{
			// The segment that we are in the middle of now should be the header segment.
			if (!dataStream.MoveToNextSegment())
			{
				// Sender aborted transfer.
				return;
			}


			// Read the header file and parse its contents..
			Dictionary<string, string> header = dataStream.ContentsAsString().ToNameValueList(StringComparer.OrdinalIgnoreCase);

			// A header without AccountGuid ends the receive silently and no login is taken.
			if (!header.ContainsKey(@"AccountGuid")) { return; }
			Initialise(header[@"AccountGuid"]);
			// Total is parsed without validation; a missing or non-numeric value throws before the
			// account is locked.
			StartProgress(long.Parse(header[@"Total"]));
			LogInfo(Resources.Account_x_Briefcase_being_mirrored_from_StorageServer_y,
				AccountGuid, CallContext.RemoteAddress);

			string loginName = accountSettings.AccountGroup + @"@" + CallContext.RemoteAddress + @"_" + accountSettings.AccountName;

			// Login happens after Initialise so the account directories and settings are known; a
			// busy account raises an exception instead of returning, so the sender learns of the
			// failure.
			if (!activityManager.AccountLogin(activityType, this))
			{
				throw new AccountLockedException(
					Resources.Account_x_is_locked_busy_with_y.FormatWith(AccountGuid,
					ActivityTypesToString(activityManager.GetAccountActivity(AccountGuid))));
			}
			// Every path after a successful login must reach the logout in finally, or the account
			// stays locked.
			try
			{
				receivePath = Formatting.CombinePaths(AccountDir, @"Temp", @"Mirror", @"BriefCase");
				Directory.CreateDirectory(receivePath);
				Directory.CreateDirectory(BriefDir);

				// Receive until EOF of the input stream...
				message = Resources.Receiving_files;
				while (dataStream.MoveToNextSegment())
				{
					// Header for this file.
					header = dataStream.ContentsAsString().ToNameValueList(StringComparer.OrdinalIgnoreCase);

					// Header is 0-length if "EOF", i.e. no more files to receive...
					if (header.Count == 0) break;

					// If the client aborts transfer (e.g. stop Brief-Case request), this next MoveNext
					// will return false (end of input) and we will break out of the loop. We will not
					// delete folders that are not yet copied, and the Briefcase request will try again
					// later.
					if (!dataStream.MoveToNextSegment()) break;

					// Full path+filename of where the file should be written.
					string receiveFileName = receivePath.CombinePath(header[@"FileName"]);
					// Files are received under Temp and moved into BriefDir only when complete, so
					// the briefcase never exposes a partial file.
					string finalFileName = BriefDir.CombinePaths(header[@"FileName"]);

					// Both the temporary and final paths are checked, because FileName comes from
					// the peer and could contain ".." or a rooted path.
					if (!IsInsideFolder(receivePath, receiveFileName) || !IsInsideFolder(BriefDir, finalFileName))
					{
						throw new InvalidDataException(@"Invalid Brief-Case file name: " + header[@"FileName"]);
					}

					// Write the file first.
					using (FileStream copyingToFile = Storage.CreateFile(receiveFileName))
					{
						// Resume instead of overwriting.
						if (header.ContainsKey(@"ResumeAt"))
						{
							// When resuming, data is written from ResumeAt onward over the
							// existing temporary file; earlier bytes are kept.
							copyingToFile.Position = long.Parse(header[@"ResumeAt"]);
						}
						
						// dataPosition is rebased on the copy's own counter so progress keeps
						// advancing across files.
						long oldPos = dataPosition;
						dataStream.CopyTo(copyingToFile,
							(bytesCopiedSoFar, bytesTotal) => { dataPosition = oldPos + bytesCopiedSoFar; return true; });
					}


					// Now move it to the temporary file outside the copy folder....
					Storage.MoveFile(receiveFileName, finalFileName);

					// This will be a new file, so we must set the LastWriteTime.
					new FileInfo(finalFileName).LastWriteTimeUtc = DateTime.FromBinary(long.Parse(header[@"LastWriteTime"]));
				}

				// Clean-up the receive folder (it should be empty anyway).
				Storage.FileSystem.DeleteDirectoryContents(receivePath);
			}
			finally
			{
				// Logout runs even if a file name is rejected or parsing fails partway through.
				activityManager.AccountLogout(this);
			}
		}
	}


}
