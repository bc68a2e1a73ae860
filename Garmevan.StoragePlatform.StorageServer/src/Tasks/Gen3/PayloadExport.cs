using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.Indexing.Payload;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Strings;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3
{
    /// <summary>
    /// Writes a Generation 3 backup out as a snapshot that BackupSnapshotImport reads back: its
    /// layout and index files, and for each mount point a payload index (.pi) and a payload
    /// container (.pc) with the data of each file, patches applied, under the layout's key.
    /// </summary>
    public abstract class PayloadExport : BackgroundTaskGen3
    {
        protected string outputPath;
        private string backupFolder;

        protected PayloadExport()
        {
            taskParams = new Dictionary<string, string>();
        }

        protected PayloadExport(FileStream taskFile) : base(taskFile)
        {
        }

        /// <summary>Gets or sets the folder the snapshot is written to.</summary>
        public string OutputPath
        {
            get => outputPath;
            set => outputPath = value;
        }

        /// <summary>Gets the size of the data exported.</summary>
        public long TotalSize { get; protected set; }

        /// <summary>Opens the layout of the backup in the folder, with the account's data key or the given key.</summary>
        protected BackupLayout GetLayoutInfo(byte[] userKey, string folder)
        {
            backupFolder = folder;
            string layoutPath = Directory.GetFiles(folder, "*.layout").First();
            return userKey == null ? new BackupLayout(layoutPath, dataKey) : new BackupLayout(layoutPath, dataKey, userKey);
        }

        /// <summary>The index file of each mount point of the layout.</summary>
        protected List<string> GetIndexFilesFromLayout(BackupLayout layout) =>
            layout.MountTable
                .Select(mountPoint => Formatting.CombinePath(backupFolder, mountPoint.IndexId + ".index"))
                .Where(File.Exists)
                .ToList();

        /// <summary>Marks the exported snapshot as complete.</summary>
        protected virtual void UpdateOutputBackupInfo(BackupInfo outputBackupInfo)
        {
            outputBackupInfo.IsFinalizePending = false;
        }

        /// <summary>Writes the snapshot of the backup to OutputPath; false when it was stopped or failed.</summary>
        protected bool ExportPayload(BackupInfo backupInfo, BackupLayout layout, List<string> indexFiles)
        {
            Directory.CreateDirectory(outputPath);
            foreach (string file in Directory.GetFiles(backupFolder, "*.layout").Concat(indexFiles))
            {
                File.Copy(file, Formatting.CombinePath(outputPath, Path.GetFileName(file)), true);
            }

            byte[] containerKey = layout.KeyTable.Key;
            short containerId = 0;
            using (DataIndex dataIndex = GetValidDataIndex(GetType().Name))
            {
                foreach (string indexFile in indexFiles)
                {
                    string indexId = Path.GetFileName(indexFile).Split('.')[0];
                    List<LogicalFileEntry> files = Index.GetEntriesFromClientIndex(indexFile, layout, false)
                        .Select(metaEntry => metaEntry.Entry)
                        .OfType<LogicalFileEntry>()
                        .Where(file => !file.Thumbprint.IsEmpty)
                        .GroupBy(file => file.ItemId)
                        .Select(item => item.First())
                        .OrderBy(file => file.ItemId)
                        .ToList();
                    StartProgress(files.Sum(file => file.Size));

                    using (var payloadIndex = new PayloadIndex(Formatting.CombinePath(outputPath, indexId + ".pi"), containerKey))
                    using (var writer = new PayloadWriter(Formatting.CombinePath(outputPath, indexId + ".pc"), containerId, containerKey))
                    {
                        foreach (LogicalFileEntry file in files)
                        {
                            if (Terminated)
                            {
                                return false;
                            }

                            InstanceEntry entry = dataIndex.GetEntry(file.Thumbprint);
                            if (entry == null || !entry.PresentOnDisk)
                            {
                                LogWarn("File {0} is not present on disk and is not exported", file.Thumbprint.ToShortString(true));
                                continue;
                            }

                            long offset = writer.Position;
                            Stream payload = writer.AddFullEntry(file.ItemId, entry.IsSmallFile);
                            long start = writer.Position;
                            using (var dataFile = new DataFileGen3(dataIndex, entry, CancellationTokenSource.Token))
                            using (ChunkedDecompressionStreamGen3 chunks = dataFile.GetResultingCompressedStream())
                            {
                                chunks.ApplyPatchesAndCopyChunks(payload, containerKey);
                            }

                            writer.EntryDone();
                            payloadIndex.AddReferenceEntry(file.ItemId, containerId, offset, writer.Position - start);
                            FilesSent++;
                            TotalSize += file.Size;
                            AdvancePositionThreadSafe(file.Size);
                        }
                    }

                    containerId++;
                }
            }

            UpdateOutputBackupInfo(new BackupInfo(Renvinex.Utilities.Storage.FileSystem.GetEntry(outputPath), true));
            return !Terminated;
        }
    }
}
