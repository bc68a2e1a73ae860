/*
 * Handles one briefcase request from a backup client: it reads a command byte, then uploads,
 * lists, sends or deletes briefcase files stored under BriefDir, each file named by the hex of its
 * path hash. Before any command, the briefcase index is checked: if it cannot be opened with AES
 * it is converted from Blowfish to AES, so later code can assume AES. Uploads are staged in an
 * account temp folder and moved into BriefDir only after the merged size passes the account hard
 * limit. Upload and Delete rebuild the index, recompute the briefcase totals, store them in
 * LocalSettings and report them to the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using static Renvinex.Utilities.Storage;
using Storage = Renvinex.Utilities.Storage;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Compression;
using Garmevan.StoragePlatform.StorageServer.Interface;
using static Garmevan.StoragePlatform.Common.Globals;
using Renvinex.Utilities.Collections;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1
{
	public class BriefCase : BaseClientRequest
	{
		public BriefCase(IClientProxy client, IClientRequest request) : base(client, request)
		{
			LogContext["color"] = BaseSettings.BriefCaseColor;
			activityType = ActivityType.BriefCase;
		}

		/// <summary>
		/// Returns false. Disk capacity is instead checked explicitly in the Upload branch, so
		/// listing, sending and deleting still run on a full disk.
		/// </summary>
		protected override bool ShouldVerifyDiskCapacity()
		{
			return false;
		}

		/// <summary>
		/// Any exception is logged at error level and not rethrown, so a failed command can end
		/// without a status byte being sent to the client.
		/// </summary>
		public override void Execute()
		{
			base.Execute();

			message = "BriefCase";

			try
			{
				var indexPath = Formatting.CombinePath(BriefDir, "Index.dat");

				// We don't know if the index is encrypted with AES or Blowfish, so we
				// must check:
				if (File.Exists(indexPath))
				{
					try
					{
						// Opening and disposing the stream is only a probe for a
						// CryptographicException. It reads no entries.
						Index.GetStreamForClientFile(indexPath, dataKey).Dispose();
                    }
					catch (CryptographicException e)
					{
						LogException(LogLevel.Debug, e.Message, e);
						LogInfo("Re-encrypting BriefCase index with AES");

						// Re-encrypt it with AES to make things easier
						using (var inStream = Storage.ReadUncachedFile(indexPath).DecryptWithBlowfishCBC(dataKey))
						using (var outStream = Storage.CreateFile(indexPath + ".New").EncryptWithAesCBC(dataKey))
						{
							// The AES copy goes to a ".New" file first, and the old index is
							// deleted only after the copy has finished.
							inStream.CopyTo(outStream);
						}
						Storage.DeleteFile(indexPath);
						Storage.MoveFile(indexPath + ".New", indexPath);
                    }
				}

				long briefSize = 0;
				long briefOnDisk = 0;
				// The first byte after the base handshake picks the command. An unknown value
				// matches no case and sends nothing.
				var command = (ClientBriefCaseCommand)Client.IOStream.ReadUInt8();

				switch(command)
				{
					case ClientBriefCaseCommand.Upload:
					{
						VerifyDiskCapacity(true);
						SetMessageAndLog(Resources.Receiving_briefcase_files);

						var tempDir = Formatting.CombinePaths(AccountDir, "Temp", "BriefCase");
						Directory.CreateDirectory(tempDir);
						// The staging folder is emptied first so files left over from an earlier
						// upload can never be moved into the briefcase.
						tempDir.DeleteDirectoryContents();

						// The dictionary is keyed by path hash using byte-content comparison. If
						// the incoming index repeats a path hash, Add throws and the outer catch
						// ends the request.
						var files = new Dictionary<byte[], LogicalFileEntry>(ByteArrayComparer.Instance);
						var tempIndexPath = Formatting.CombinePath(tempDir, "Index.dat");

						total = 0;

						using (var encryptedTempIndex = Storage.CreateFile(tempIndexPath).EncryptWithAesCBC(dataKey))
						using (var incomingBriefCaseIndex = new SplitterStream(Client.IOStream, encryptedTempIndex).Decompress(true))
						{
							// The index arrives compressed. It is read through the splitter and
							// the encrypted temp file, so the temp file ends up as an index in the
							// same form as Index.dat.
							var indexEntries = Index.GetEntriesFromClientStream(incomingBriefCaseIndex);

							foreach (var indexEntry in indexEntries)
							{
								files.Add(indexEntry.Entry.PathHash, (LogicalFileEntry)indexEntry.Entry);
								total += ((LogicalFileEntry)indexEntry.Entry).LocalSize;
							}
						}

						// Acknowledges the index. The file bodies follow back to back with no
						// separators, each exactly LocalSize bytes long.
						Client.IOStream.WriteByte(0);

						StartProgress(total, false);

						// Bodies are read in files.Values order, which has to match the order in
						// which the client sends them.
						foreach (var file in files.Values)
						{
							var oldPos = dataPosition;
							var fileStream = new SegmentStream(Client.IOStream, file.LocalSize, true);

							using (var tempFile = File.OpenWrite(Formatting.CombinePath(tempDir, file.PathHash.ToHex())).EncryptWithBlowfishCBC(dataKey))
							{
								fileStream.CopyTo(tempFile, (bytesCopiedSoFar, bytesTotal) =>
								{
									// Progress is absolute across all files. For example, with
									// oldPos 1000 and 250 bytes copied, dataPosition becomes 1250.
									dataPosition = oldPos + bytesCopiedSoFar;
									return true;
								});
							}

							briefSize += file.Size;
							briefOnDisk += file.LocalSize;
						}

						if (File.Exists(indexPath))
						{
							// Old entries whose path hash is in this upload are dropped, so
							// re-uploaded files replace their old entries rather than appearing
							// twice.
							var oldIndex = Index.GetEntriesFromClientIndex(indexPath, dataKey, true, true, true, false,
								entry => !files.ContainsKey(entry.Entry.PathHash)
							);

							var newIndex = Index.GetEntriesFromClientIndex(tempIndexPath, dataKey, true, true, true, false);

							// The merged index gets a new name so it does not overwrite the temp
							// index it is built from. The totals are reset and summed again over
							// the merged entries.
							tempIndexPath += ".new";
							briefSize = 0;
							briefOnDisk = 0;

							using (var modifiedIndex = Storage.CreateFile(tempIndexPath).EncryptWithAesCBC(dataKey).Buffer()
                               .Compress().Buffer())
							{
								Index.SaveToClientStream(oldIndex.Concat(newIndex), 2, modifiedIndex, true, true, null,
									(entry, stream) =>
									{
										briefSize += ((LogicalFileEntry)entry.Entry).Size;
										briefOnDisk += ((LogicalFileEntry)entry.Entry).LocalSize;
										return true;
									}
								);
							}
                        }

						// HardLimit is in bytes (the stored megabytes times 1 MiB). For example, 100
						// gives a limit of 104,857,600 bytes.
						var limit = accountSettings.HardLimit;
						// Worked example: DataSelected of 90,000,000 plus briefSize of 20,000,000
						// gives 110,000,000. Against a limit of 104,857,600 that is 5,142,400
						// over, so the reply is 24 and nothing is moved.
						var newTotal = LocalSettings.DataSelected + briefSize;

						if (newTotal > limit)
						{
							LogWarn(Resources.Over_limit_by_n_on_a_y_account, newTotal - limit, limit);
							Client.IOStream.WriteByte(24);
							break;
						}

						if (File.Exists(indexPath))
						{
							Storage.DeleteFile(indexPath);
						}

						// When there was no earlier index, tempIndexPath still points at the index
						// as received, and it becomes the briefcase index unchanged.
						Storage.MoveFile(tempIndexPath, indexPath);

						foreach (var file in files)
						{
							Storage.MoveFile(Formatting.CombinePath(tempDir, file.Key.ToHex()),
							                 Formatting.CombinePath(BriefDir, file.Key.ToHex()));
						}

						Client.IOStream.WriteByte(0);
						LocalSettings.BriefTotal = briefSize;
						LocalSettings.BriefOnDisk = briefOnDisk;
						// The reply is status byte 0, then the protected size, then the new
						// briefcase total.
						Client.IOStream.WriteInt64(LocalSettings.ProtectedSizeLB);
						Client.IOStream.WriteInt64(briefSize);
						break;
					}
					case ClientBriefCaseCommand.DownloadIndex:
					{
						// The two sizes are sent before the status byte, so the client reads them
						// even when the briefcase is empty.
						Client.IOStream.WriteInt64(LocalSettings.ProtectedSizeLB);
                        Client.IOStream.WriteInt64(LocalSettings.BriefTotal);
						
						if(File.Exists(indexPath) == false)
						{
							LogInfo(Resources.No_files_in_briefcase);
							Client.IOStream.WriteByte(4);
							break;
						}

						SetMessageAndLog(Resources.Sending_briefcase_list);
						Client.IOStream.WriteByte(0);

						using (var inputStream = Storage.ReadUncachedFile(indexPath).DecryptWithAesCBC(dataKey))
						{
							// The stream is AES-decrypted but stays compressed, so the client
							// receives the index in the same compressed form it uploads.
							inputStream.CopyTo(Client.IOStream, long.MaxValue);
						}

						break;
					}
					case ClientBriefCaseCommand.DownloadFiles:
					{
						SetMessageAndLog(Resources.Sending_Briefcase_files);

						var hashList = new HashList();

						using (var incomingHashList = Client.IOStream.Decompress(true))
						{
							hashList.LoadFromClientStream(incomingHashList);
						}

						var i = 1;

						foreach (var hash in hashList)
						{
							LogInfo(Resources.Sending_file_x_of_y, i, hashList.Count);
							var filePath = Formatting.CombinePath(BriefDir, hash.ToHex());

							if (File.Exists(filePath))
							{
								using (var inStream = Storage.ReadUncachedFile(filePath).DecryptWithBlowfishCBC(dataKey))
								{
									// The file is sent decrypted with no length prefix. The client
									// must take each size from the index.
									inStream.CopyTo(Client.IOStream);
								}

								Client.IOStream.ReadByte(); // ACK
							}
							else
							{
								// A missing file is only logged. Nothing is sent for it and no ack
								// is awaited, so the client must not wait for that file.
								LogInfo(Resources.Files_x_not_found_in_briefcase, filePath);
							}

							i++;
						}
						break;
					}
					case ClientBriefCaseCommand.Delete:
					{
						LogInfo(Resources.Delete_briefcase_files);
						var hashList = new HashList();

						using (var incomingHashList = Client.IOStream.Decompress(true))
						{
							hashList.LoadFromClientStream(incomingHashList);
						}

						var keptEntries = 0;
						// Keeps entries whose path hash is not in the delete list. Each entry is
						// compared with every hash in the list.
						var oldEntries = Index.GetEntriesFromClientIndex(indexPath, dataKey, true, true, true, false
							, entry => hashList.Find(x => x.ContentsEquals(entry.Entry.PathHash)) == null);

						using (var modifiedIndex = Storage.CreateFile(indexPath + ".New")
                           .EncryptWithAesCBC(dataKey).Buffer().Compress().Buffer())
						{
							Index.SaveToClientStream(oldEntries, 2, modifiedIndex, true, true, null,
								(entry, stream) =>
								{
									keptEntries++;
									briefSize += ((LogicalFileEntry)entry.Entry).Size;
									briefOnDisk += ((LogicalFileEntry)entry.Entry).LocalSize;
									return true;
								}
							);
						}

						// When no entries remain, nothing is left to keep. The whole folder is
						// cleared instead, which also removes the index and the ".New" file.
						if (keptEntries > 0)
						{
							Storage.DeleteFile(indexPath);
							Storage.MoveFile(indexPath + ".New", indexPath);

							// Data files are deleted only after the rebuilt index has replaced the
							// old one.
							foreach (var hash in hashList)
							{
								Storage.DeleteFile(Formatting.CombinePath(BriefDir, hash.ToHex()));
							}
						}
						else
						{
							BriefDir.DeleteDirectoryContents();
						}

						Client.IOStream.WriteByte(0);
						// The totals come from the entries that were kept. When none are kept,
						// both totals are zero.
						LocalSettings.BriefTotal = briefSize;
						LocalSettings.BriefOnDisk = briefOnDisk;
						Client.IOStream.WriteInt64(LocalSettings.ProtectedSizeLB);
						Client.IOStream.WriteInt64(briefSize);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				LogException(LogLevel.Error, Resources.Processing_BriefCase_command, ex);
			}
		}
	}
}
