/*
 * Checks each data index entry that is on disk and still referenced by streaming its rebuilt data
 * through the hash its thumbprint names, counting bytes as it goes. Accounts of generation 3 and
 * up are read through DataFileGen3, older ones through DataFileGen1. Failing entries are
 * collected, logged as a count, written to the CorruptFiles task parameter and flagged through
 * EncounteredErrors. An integrity event is queued only when the loop runs to the end; a missing
 * key, missing index, empty entry list or termination returns before that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// Reads every data file of an account that is on disk, decrypted, decompressed and with its
    /// patches applied, and checks its length and hash against its thumbprint. The files that fail
    /// are reported as corrupt.
    /// </summary>
    public class DataVerification : BackgroundTask
    {
        public DataVerification(FileStream taskFile) : base(taskFile)
        {
            activityType = ActivityType.DataVerification;
            LogContext["color"] = Common.Globals.BaseSettings.IntegrityColor;
            // This task may not run alongside a roll-up or an integrity check.
            ProhibitedConcurrentTasks.Add(ActivityType.RollUp);
            ProhibitedConcurrentTasks.Add(ActivityType.IntegrityCheck);
        }

        public override string GetTaskDescription() => "Data Verification";

        public override void Execute()
        {
            // Without the data key the run returns before base.Execute and leaves isTaskDone
            // unset.
            if (dataKey == null)
            {
                LogDebug("Encryption key not available, retry later.");
                return;
            }

            base.Execute();
            if (Terminated)
            {
                return;
            }

            var corrupt = new List<Thumbprint>();
            // The index is disposed when this block ends, including on the early returns inside
            // it.
            using (DataIndex dataIndex = GetValidDataIndex(nameof(DataVerification)))
            {
                // A null index returns without setting isTaskDone and without queuing an event.
                if (dataIndex == null)
                {
                    LogError(Resources.Unable_to_check_data_files_without_a_valid_data_index);
                    return;
                }

                // Entries not on disk, or with no references left, are not checked.
                List<InstanceEntry> entries = dataIndex.GetAllEntriesWhere(entry => entry.PresentOnDisk && entry.TotalReferenceCount > 0);
                // With nothing to check the task is marked done, but no integrity event is queued.
                if (entries.Count == 0)
                {
                    LogInfo(Resources.There_are_no_files_to_check_for_corruption);
                    isTaskDone = true;
                    return;
                }

                StartProgress(entries.Count, true, Resources.file);
                // Generation 3 and above pick the Gen3 reader in Verify.
                bool gen3 = AccountSettings.Generation >= 3;
                foreach (InstanceEntry entry in entries)
                {
                    // Stopping here drops the corrupt list gathered so far, and no event or
                    // parameter is written.
                    if (Terminated)
                    {
                        LogWarn(Resources.Operation_canceled_while_verifying_checksums);
                        return;
                    }

                    if (!Verify(dataIndex, entry, gen3))
                    {
                        corrupt.Add(entry.Thumbprint);
                    }

                    // Progress advances once per entry, whether it passed or failed.
                    AdvancePositionThreadSafe(1);
                }
            }

            if (corrupt.Count > 0)
            {
                EncounteredErrors = true;
                LogWarn(Resources.Corrupt_files_x, corrupt.Count.QuantStr(Resources.file));
                // Two corrupt entries give the two GetFileName results joined as "a,b".
                taskParams["CorruptFiles"] = string.Join(",", corrupt.Select(thumbprint => thumbprint.GetFileName()));
            }

            // Fixes is false because this check only reads data and changes nothing.
            ssFactory.CreateEventManager().QueueEvent(new IntegrityEventArgs
            {
                AccountGuid = AccountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId,
                Type = IntegrityCheckLevel.DataVerification,
                Fixes = false
            });
            isTaskDone = true;
        }

        /// <summary>True when the file's data has the length and hash its thumbprint names.</summary>
        private bool Verify(DataIndex dataIndex, InstanceEntry entry, bool gen3)
        {
            Thumbprint thumbprint = entry.Thumbprint;
            try
            {
                // Md5 uses MD5, Empty uses no hash so only the length is checked, and any other
                // hash type uses SHA-256.
                HashAlgorithm hash = thumbprint.HashType == ThumbprintHash.Md5 ? MD5.Create() : thumbprint.HashType == ThumbprintHash.Empty ? null : SHA256.Create();
                long length = 0;
                byte[] computed = null;
                if (gen3)
                {
                    using (var dataFile = new DataFileGen3(dataIndex, entry, CancellationTokenSource.Token))
                    using (Stream data = dataFile.GetResultingDataStream())
                    {
                        computed = Hash(data, hash, out length);
                    }
                }
                else
                {
                    using (var dataFile = new DataFileGen1(dataIndex, entry, CancellationTokenSource.Token))
                    using (Stream data = dataFile.GetResultingDataStream())
                    {
                        computed = Hash(data, hash, out length);
                    }
                }

                // A thumbprint of size 1000 whose data reads back as 998 bytes logs "1000 / 998"
                // and fails; an unknown size skips this check.
                if (!thumbprint.SizeIsUnknown && length != thumbprint.Size)
                {
                    LogWarn(Resources.Invalid_x_data_hash_for_y_expected_but_z_found, "length", thumbprint.ToShortString(true), thumbprint.Size.ToString() + " / " + length);
                    return false;
                }

                // The hash is compared only when one was computed and the thumbprint carries one.
                if (computed != null && thumbprint.Hash != null && !computed.AsSpan().SequenceEqual(thumbprint.Hash))
                {
                    LogWarn(Resources.Invalid_x_data_hash_for_y_expected_but_z_found, thumbprint.HashType.ToString(), thumbprint.ToShortString(true), Convert.ToHexString(computed));
                    return false;
                }

                return true;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                LogException(NLog.LogLevel.Warn, Resources.Unable_to_check_data_hash_for_x.FormatWith(thumbprint.ToShortString(true)), ex);
                return false;
            }
        }

        private static byte[] Hash(Stream data, HashAlgorithm hash, out long length)
        {
            // The data is read in 80 KB blocks, so a file of any size is hashed without being
            // loaded whole.
            var buffer = new byte[81920];
            length = 0;
            int read;
            while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
            {
                // With no hash algorithm the loop only counts bytes.
                hash?.TransformBlock(buffer, 0, read, null, 0);
                length += read;
            }

            if (hash == null)
            {
                return null;
            }

            // An empty final block completes the hash so that Hash can be read.
            hash.TransformFinalBlock(buffer, 0, 0);
            byte[] result = hash.Hash;
            hash.Dispose();
            return result;
        }
    }
}
