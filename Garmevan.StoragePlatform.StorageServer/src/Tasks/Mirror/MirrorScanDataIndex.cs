using System;
using System.Diagnostics;
using System.IO;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.Utilities;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using static Garmevan.StoragePlatform.Common.Globals;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
    /// <summary>
    /// Mirror side of the "missingdatafiles" request: scans the mirrored account's data index for
    /// referenced files that are not on disk and answers the way the mirror data sender reads it.
    /// A first Int16 segment holds "Files=" (the files it requires, -1 when there is no data index
    /// so that every file is sent, 0 when it is up to date); when files are required, a second holds records, each
    /// led by its length (Int32 for Gen3, one byte for Gen1, as each sender reads it): 4 bytes a
    /// scan position (negative: the total), a thumbprint per missing file, and 8 bytes at the end.
    /// One answer holds what fits one segment; the sender asks again until it has nothing more
    /// to send.
    /// </summary>
    public class MirrorScanDataIndex : Base
    {
        private const int MaxSegmentLength = short.MaxValue;
        private const int BusyWaitMilliseconds = 10000;
        private readonly int interval;
        private readonly Func<Stream> getResponseStream;
        private int lengthSize = 4;

        public MirrorScanDataIndex(string accountGuid, int interval, Func<Stream> getResponseStream)
        {
            this.Logger = NLog.LogManager.GetLogger("MirrorReceive");
            this.LogContext["color"] = BaseSettings.MirrorColor;
            this.activityType = ActivityType.MirrorReceive;
            this.AccountGuid = accountGuid;
            this.interval = interval;
            this.getResponseStream = getResponseStream;
            this.message = Resources.Scanning_data_index_for_files_to_request_from_StorageServer;
        }

        public override void Execute()
        {
            if (!Initialise(AccountGuid))
            {
                throw new Exception(Resources.Could_not_Initialise_account_on_mirror_server);
            }
            if (accountSettings.Generation < 3)
            {
                lengthSize = 1;
            }

            // A data receive answers its sender before it finalises, and the sender asks again at once: the scan waits
            // a while for the account before it answers that it is locked.
            var waited = Stopwatch.StartNew();
            bool loggedIn;
            while (!(loggedIn = !ssFactory.CreateMirrorManager().MirrorTaskBusy(AccountGuid) && activityManager.AccountLogin(activityType, this))
                   && waited.ElapsedMilliseconds < BusyWaitMilliseconds && !Terminated)
            {
                System.Threading.Thread.Sleep(100);
            }
            if (!loggedIn)
            {
                throw new AccountLockedException((Resources.Account_x_is_locked_busy_with_y).FormatWith(AccountGuid, ActivityTypesToString(activityManager.GetAccountActivity(AccountGuid))), null);
            }

            try
            {
                var records = new MemoryStream();
                int scanned = -1;
                int requested = 0;

                if (dataKey != null && File.Exists(Formatting.CombinePath(DataDir, "DataIndex.dat")))
                {
                    using (DataIndex dataIndex = GetDataIndex(nameof(MirrorScanDataIndex)))
                    {
                        var entries = dataIndex.GetAllEntriesWhere(entry => entry != null && entry.TotalReferenceCount > 0);
                        scanned = entries.Count;
                        WriteRecord(records, ByteOrderConverter.GetBytes(-scanned));
                        var timer = Stopwatch.StartNew();

                        for (int i = 0; i < entries.Count && !Terminated; i++)
                        {
                            var entry = entries[i];
                            if (interval > 0 && timer.ElapsedMilliseconds >= interval)
                            {
                                WriteRecord(records, ByteOrderConverter.GetBytes(i));
                                timer.Restart();
                            }

                            bool missing = !entry.PresentOnDisk
                                || (!entry.IsSmallFile && !Storage.FileSystem.Exists(Formatting.CombinePath(DataDir, entry.Thumbprint.GetFileName())));
                            if (!missing)
                            {
                                continue;
                            }

                            // Room is kept for the end record.
                            if (records.Length + lengthSize * 2 + entry.Thumbprint.Value.Length + 8 > MaxSegmentLength)
                            {
                                break;
                            }

                            WriteRecord(records, entry.Thumbprint.Value);
                            requested++;
                        }
                    }
                }

                LogDebug("Mirror scan of {0} data index entries requests {1}", scanned, requested);

                using (var response = new SegmentStream(getResponseStream(), SegmentHeaderFormat.Int16))
                {
                    response.Write("Files={0}".FormatWith(scanned < 0 ? scanned : requested).ToUtf8());
                    if (requested > 0)
                    {
                        WriteRecord(records, new byte[8]);
                        response.Write(records.ToArray());
                    }
                }
                SkipDoneMessage = true;
            }
            finally
            {
                activityManager.AccountLogout(this);
            }
        }

        private void WriteRecord(Stream stream, byte[] record)
        {
            if (lengthSize == 1)
                stream.WriteByte((byte)record.Length);
            else
                stream.WriteInt32(record.Length);
            stream.Write(record, 0, record.Length);
        }
    }
}
