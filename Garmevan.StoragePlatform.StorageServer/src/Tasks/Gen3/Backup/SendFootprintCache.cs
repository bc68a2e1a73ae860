/*
 * Builds a footprint cache for one client index and streams it to an output stream supplied by the
 * caller. Entries from the client index file are filtered and matched to valid thumbprints in the
 * account's data index. They are then sized, so the output-stream callback gets an estimate before
 * writing starts. FootprintWriter pulls each file's data through a delegate that opens the stored
 * data behind a counting, block-hashing stream, which drives progress. Progress is stopped and the
 * account logged out whether or not the write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using System.Security.Cryptography;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
  public class SendFootprintCache : BaseGen3
  {
    private readonly Func<long, Stream> onGetOutputStream;
    private readonly Guid indexGuid;
    private readonly BackupLayout layout;
    private readonly string indexFile;
    private readonly DateTime cutoffDate;

    /// <summary>
    /// Public and replaceable; DefaultFilter is the shown code that updates the skipped counters.
    /// </summary>
    public Func<LogicalFileEntry, bool> Filter;
    private long skippedBytes;
    private int skippedCount;

    public SendFootprintCache(Func<long, Stream> onGetOutputStream, Guid accGuid, Guid indexGuid, BackupLayout layout, string indexFile)
    {
      activityType = ActivityType.SendFootprintCache;
      this.onGetOutputStream = onGetOutputStream;
      this.indexGuid = indexGuid;
      this.layout = layout;
      this.indexFile = indexFile;
      Filter = DefaultFilter;
      // Fixed at construction: entries last modified more than a month before the task was created
      // are left out of the cache.
      cutoffDate = DateTime.UtcNow.AddMonths(-1);

      Logger = LogManager.GetLogger("Backup Cache Generation");
      secondaryTaskKey = indexGuid.ToString();
      SkipDoneMessage = true;
      Initialise(accGuid.ToString());
    }

    public override string GetTaskDescription()
    {
      return "Cache download";
    }

    protected override bool ShouldVerifyDiskCapacity()
    {
      return false;
    }

    public override void Execute()
    {
      try
      {
        base.Execute();

        using (DataIndex idi = DataIndex.GetIndex(AccountDir, dataKey, null))
        {
          Func<Thumbprint, Stream> decryptionDelegate = thumb => ConvertBlocks(idi, thumb);

          // Materialised once, so the lazy filter and its skip counters run a single time. Every
          // later size, count and write step then uses the same list.
          List<KeyValuePair<int, Thumbprint>> thumbPrints =
            GetUnfilteredEntries()
              .Select(lfe => new KeyValuePair<int, Thumbprint>(lfe.ItemId, idi.GetValidEntry(lfe.Thumbprint).Thumbprint))
              .ToList();

          long estimatedSize = FootprintWriter.CalculateOutputSize(thumbPrints.Select(entry => entry.Value));

          Stream bufferStream = onGetOutputStream.Invoke(estimatedSize);

          long dataSize = thumbPrints.Sum(kvp => kvp.Value.Size);

          string fileCount = thumbPrints.Count.QuantStr(Resources.file);

          StartProgress(dataSize);
          message = "Generating backup cache for " + fileCount;

          // With leaveOpen, the caller's stream stays open after this counter is disposed; the
          // counter only measures how many cache bytes were written.
          using (ByteCounterStream outStream = new ByteCounterStream(bufferStream, leaveOpen: true))
          {
            Stopwatch sw = Stopwatch.StartNew();

            FootprintWriter.WriteCache(indexGuid, thumbPrints, decryptionDelegate, outStream, Logger);

            sw.Stop();

            // Elapsed time is clamped to at least 20 ms so very fast runs don't inflate the rate.
            // For example, 10,000,000 bytes in 5 ms is reported as 1000 × 10,000,000 / 20 =
            // 500,000,000 bytes per second.
            double elapsedMilliseconds = Math.Max(sw.Elapsed.TotalMilliseconds, 20);
            long speedPerSecond = (long)((1000.0 * dataSize) / elapsedMilliseconds);

            LogInfo("Processed {0} ({1}) in {2} at {3}/sec", fileCount, dataSize.ToSizeStringTrimmed(),
              sw.Elapsed.TimePeriod(), speedPerSecond.ToSizeString());
            LogInfo("Successfully sent {0} cache", outStream.BytesWritten.ToSizeStringTrimmed());

            if (skippedCount > 0 || skippedBytes > 0)
            {
              LogInfo("{0} ({1}) were not applicable to the cache", skippedCount.QuantStr(Resources.file),
                skippedBytes.ToSizeStringTrimmed());
            }
          }
        }
      }
      finally
      {
        StopProgress();
        activityManager.AccountLogout(this);
      }
    }

    private IEnumerable<LogicalFileEntry> GetUnfilteredEntries()
    {
      // The counters reset here but only move when the returned sequence is enumerated, which
      // Execute does through ToList.
      skippedCount = 0;
      skippedBytes = 0;

      return Index.GetEntriesFromClientIndex(indexFile, layout, true, false, false, false)
        .Select(x => x.Entry).OfType<LogicalFileEntry>()
        .Where(Filter);
    }

    /// <summary>
    /// Filter used to determine if an index entry is applicable for the footprint cache
    /// </summary>
    private bool DefaultFilter(LogicalFileEntry indexEntry)
    {
      Thumbprint thumb = indexEntry.Thumbprint;
      long size = thumb.Size;

      if (indexEntry.LastModified < cutoffDate)
      {
        Logger.Trace("Entry {0} skipped. Last modified is older than {1}", indexEntry, cutoffDate);
        skippedCount++;
        skippedBytes += size;
        return false;
      }

      int blockSize = thumb.GetDeltaBlockSize();

      // Files no larger than one delta block are skipped. With a 4096-byte block, a 4096-byte file
      // is dropped and a 4097-byte file is kept.
      if (size <= blockSize)
      {
        if (Logger.IsTraceEnabled)
        {
          Logger.Trace("Entry {0} skipped. Size {1} is less than block size {2}", indexEntry, size.ToSizeStringTrimmed(),
            ((long)blockSize).ToSizeStringTrimmed());
        }
        skippedCount++;
        skippedBytes += size;
        return false;
      }

      return true;
    }

    private Stream ConvertBlocks(DataIndex dataIndex, Thumbprint thumbprint)
    {
      InstanceEntry entry = dataIndex.GetEntry(thumbprint);

      // Throws instead of returning a stream when the data index has no entry for the thumbprint.
      if (entry == null)
        throw new InvalidOperationException(string.Format(Resources.Unable_to_retrieve_information_for_patch_chain_ending_in_x, thumbprint.GetFileName()));

      HashAlgorithm hash = CryptoUtils.CreateMd5();

      int blockSize = thumbprint.GetDeltaBlockSize();

      WrapperStream inStream = new DataFileGen3(dataIndex, entry, CancellationTokenSource.Token).GetResultingDataStream();

      // Counts bytes read from the stored data and feeds them to the progress that Execute started
      // with the total data size.
      ByteCounterStream counterStream = new ByteCounterStream(inStream)
      {
        OnProgress = UpdateProgressUsingDeltas
      };

      return new BlockHashStream(hash, blockSize, counterStream);
    }
  }
}
