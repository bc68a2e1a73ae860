/*
 * Stores the analyses that clients report as one BackupAnalysis row per report, plus one
 * BackupAnalysisInfo row for each value that is not null, written as invariant text. The Kind
 * value names the report, so readers can tell backups, scans and restores apart. Backup and scan
 * reports go through Save, which opens its own context, finds the live account by GUID and hands
 * off to AddAnalysis. A restore first writes its RestoreTrace row, then an analysis linked to it.
 * An unknown or deleted account throws ArgumentException before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common.Events;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The analyses that the clients report (backup, scan, restore), kept as a row of BackupAnalysis with its values
    /// (name and value rows of BackupAnalysisInfo); a restore also writes its RestoreTrace row.
    /// </summary>
    public partial class AccountEventHelper
    {
        /// <summary>The value naming the kind of an analysis.</summary>
        public const string KindInfo = "Kind";

        /// <inheritdoc />
        public void UpdateBackupAnalysis(BackupAnalysisEventArgs eventArgs)
        {
            Save(eventArgs.AccountGuid, eventArgs.BackupDate, null, new Dictionary<string, object>
            {
                { KindInfo, "Backup" },
                { nameof(eventArgs.AnalysisType), (int)eventArgs.AnalysisType },
                { nameof(eventArgs.BackupType), (int)eventArgs.BackupType },
                { "Duration", (long?)eventArgs.Duration?.TotalSeconds },
                { nameof(eventArgs.TransferSize), eventArgs.TransferSize },
                { nameof(eventArgs.SelectedSize), eventArgs.SelectedSize },
                { nameof(eventArgs.SelectedCount), eventArgs.SelectedCount },
                { nameof(eventArgs.Message), eventArgs.Message },
                { nameof(eventArgs.ClientAddress), eventArgs.ClientAddress },
            });
        }

        /// <inheritdoc />
        public void SaveScanAnalysis(ScanAnalysisEventArgs eventArgs)
        {
            Save(eventArgs.AccountGuid, eventArgs.ScanDate, null, new Dictionary<string, object>
            {
                { KindInfo, "Scan" },
                { nameof(eventArgs.AnalysisType), (int)eventArgs.AnalysisType },
                { "Duration", (long?)eventArgs.Duration?.TotalSeconds },
                { nameof(eventArgs.SchemaVersion), eventArgs.SchemaVersion },
                { nameof(eventArgs.Message), eventArgs.Message },
                { nameof(eventArgs.ClientAddress), eventArgs.ClientAddress },
            });
        }

        /// <inheritdoc />
        public void RestoreCompleted(RestoreEventArgs eventArgs)
        {
            using (var db = new StoragePlatformEntities())
            {
                var account = FindAccount(db, eventArgs.AccountGuid);
                // An account with no storage server is logged with ServerId 0.
                var trace = db.RestoreTrace.Add(new Restores
                {
                    ServerId = account.BackupServerId ?? 0,
                    LogDateTime = eventArgs.CreateTime,
                    GroupId = account.BackupGroupId,
                    AccountId = account.Id,
                    ClientAddress = eventArgs.ClientAddress,
                    FilesSending = eventArgs.FilesSending,
                    SizeSending = eventArgs.SizeSending,
                    RestoreCompleted = eventArgs.RestoreCompleted,
                    BytesSentPerSec = eventArgs.BytesSentPerSec,
                    RestoreType = eventArgs.RestoreType,
                    Duration = (long?)eventArgs.Duration?.TotalSeconds,
                    RestoreTypeDetail = eventArgs.RestoreTypeDetail,
                });
                // Saving here gives the trace its generated RestoreTraceId, which the analysis row
                // then refers to.
                db.SaveChanges();
                AddAnalysis(db, account.Id, eventArgs.CreateTime, null, trace.RestoreTraceId, new Dictionary<string, object>
                {
                    { KindInfo, "Restore" },
                    { nameof(eventArgs.Message), eventArgs.Message },
                });
                db.SaveChanges();
            }
        }

        private static void Save(string accountGuid, DateTime date, long? backupTraceId, Dictionary<string, object> values)
        {
            using (var db = new StoragePlatformEntities())
            {
                var account = FindAccount(db, accountGuid);
                AddAnalysis(db, account.Id, date, backupTraceId, null, values);
                db.SaveChanges();
            }
        }

        private static BackupAccounts FindAccount(StoragePlatformEntities db, string accountGuid)
        {
            return db.BackupAccount.FirstOrDefault(a => a.Guid == accountGuid && !a.Deleted) ?? throw new ArgumentException("There is no account " + accountGuid);
        }

        private static void AddAnalysis(StoragePlatformEntities db, int accountId, DateTime date, long? backupTraceId, int? restoreTraceId, Dictionary<string, object> values)
        {
            // This save gives the analysis its Id before the values are linked to it. The values
            // themselves are written by the caller's SaveChanges.
            var analysis = db.BackupAnalysis.Add(new Analysis { BackupAccountId = accountId, LogDateTime = date, BackupTraceId = backupTraceId, RestoreTraceId = restoreTraceId });
            db.SaveChanges();
            // Null values get no row, so a reader finds the name missing rather than empty.
            foreach (var value in values.Where(v => v.Value != null))
            {
                db.BackupAnalysisInfo.Add(new AnalysisInfos { AnalysisId = analysis.Id, Name = value.Key, Value = Convert.ToString(value.Value, CultureInfo.InvariantCulture) });
            }
        }
    }
}
