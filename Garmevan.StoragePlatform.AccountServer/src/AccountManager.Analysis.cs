/*
 * Reads what agents and the monitor need to know about an account: its group's profile settings,
 * its backup and restore analyses, its storage server, and the mirrors reachable from a server.
 * Each read opens its own context. A backup analysis is rebuilt through AnalysisValues, which
 * finds the analysis by its Kind value and returns its values by name; Int and Long then parse
 * them, giving 0 for a missing one. A restore analysis is read from its RestoreTrace row, with
 * only the message taken from the linked analysis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Params;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// What the agents and the account monitor read of an account: its analyses (as AccountEventHelper keeps them),
    /// its group's profile, its storage server and that server's mirrors.
    /// </summary>
    public partial class AccountManager
    {
        /// <inheritdoc />
        public string GetProfileXml(string accountGuid)
        {
            using (var db = new StoragePlatformEntities())
            {
                // Null when the GUID matches no live account.
                return (from a in db.BackupAccount
                        join g in db.BackupGroup on a.BackupGroupId equals g.Id
                        where a.Guid == accountGuid && !a.Deleted
                        select g.ProfiledSettings).FirstOrDefault();
            }
        }

        /// <inheritdoc />
        public BackupAnalysisGen3 GetBackupAnalysis(int accountId, DateTime? backupDate)
        {
            var values = AnalysisValues(accountId, backupDate, "Backup", out var date);
            if (values == null)
            {
                return null;
            }

            // A number that was null when reported has no row and reads as 0, and a missing
            // Message stays null. The stored integers are cast back to their enums.
            return new BackupAnalysisGen3
            {
                BackupDate = date,
                AnalysisType = (AnalysisSuccess)Int(values, "AnalysisType"),
                BackupType = (BackupType)Int(values, "BackupType"),
                BackupDuration = Long(values, "Duration"),
                TransferSize = Long(values, "TransferSize"),
                SelectedSize = Long(values, "SelectedSize"),
                SelectedCount = Long(values, "SelectedCount"),
                Message = values.TryGetValue("Message", out var message) ? message : null,
            };
        }

        /// <inheritdoc />
        public RestoreAnalysis GetRestoreAnalysis(int accountId, DateTime? restoreDate)
        {
            using (var db = new StoragePlatformEntities())
            {
                // With a date, only a trace logged at exactly that time matches; without one, the
                // latest trace is taken.
                var traces = db.RestoreTrace.Where(r => r.AccountId == accountId);
                if (restoreDate.HasValue)
                {
                    traces = traces.Where(r => r.LogDateTime == restoreDate.Value);
                }

                var trace = traces.OrderByDescending(r => r.LogDateTime).FirstOrDefault();
                if (trace == null)
                {
                    return null;
                }

                var message = (from a in db.BackupAnalysis
                               join i in db.BackupAnalysisInfo on a.Id equals i.AnalysisId
                               where a.RestoreTraceId == trace.RestoreTraceId && i.Name == "Message"
                               select i.Value).FirstOrDefault();
                // A RestoreCompleted of null counts as failed, and missing numbers read as 0.
                return new RestoreAnalysis
                {
                    RestoreDate = trace.LogDateTime,
                    AnalysisType = trace.RestoreCompleted == true ? AnalysisSuccess.Success : AnalysisSuccess.Failed,
                    RestoreType = (RestoreType)(trace.RestoreType ?? 0),
                    Duration = trace.Duration ?? 0,
                    RestoredCount = trace.FilesSending ?? 0,
                    RestoredSize = trace.SizeSending ?? 0,
                    BytesPerSecond = trace.BytesSentPerSec ?? 0,
                    Message = message,
                };
            }
        }

        /// <inheritdoc />
        /// <remarks>The restore that the backup analysis allows: the backup's selection, as of its date.</remarks>
        public RestoreAnalysis GetRestoreAnalysisFromBackupAnalysis(int accountId, DateTime? restoreDate)
        {
            // The restore figures are the backup's selected count and size. RestoreType and
            // BytesPerSecond keep their defaults.
            var backup = GetBackupAnalysis(accountId, restoreDate);
            if (backup == null)
            {
                return null;
            }

            return new RestoreAnalysis
            {
                RestoreDate = backup.BackupDate,
                AnalysisType = backup.AnalysisType,
                Duration = backup.BackupDuration,
                RestoredCount = backup.SelectedCount,
                RestoredSize = backup.SelectedSize,
                Message = backup.Message,
            };
        }

        /// <inheritdoc />
        public AccountParam GetStorageServerForAccount(string accountGuid)
        {
            // A null result becomes ArgumentException.
            return legacyMapper.GetAccountParams(accountGuid) ?? throw new ArgumentException("There is no account " + accountGuid);
        }

        /// <inheritdoc />
        public List<ServerInfo> GetMirrorServersRecursive(int? serverId)
        {
            var result = new List<ServerInfo>();
            if (!serverId.HasValue)
            {
                return result;
            }

            using (var db = new StoragePlatformEntities())
            {
                // The walk is breadth-first over ServerMirrors. The seen set starts with the
                // server itself, so that server never appears in the result, and each mirror is
                // listed once even when mirrors form a loop. For example, if 1 has mirror 2, 2 has
                // mirror 3 and 3 has mirror 1, asking for 1 gives 2, then 3.
                var seen = new HashSet<int> { serverId.Value };
                var next = new Queue<int>(seen);
                while (next.Count > 0)
                {
                    var current = next.Dequeue();
                    // Deleted servers are skipped, and so are mirrors reachable only through them.
                    var mirrors = (from m in db.ServerMirrors
                                   join s in db.BackupServer on m.MirrorServerId equals s.Id
                                   where m.ServerId == current && !s.Deleted
                                   select s).ToList();
                    // seen.Add returns true only for a server not met before, which keeps the walk
                    // finite.
                    foreach (var mirror in mirrors.Where(m => seen.Add(m.Id)))
                    {
                        result.Add(new ServerInfo { Id = mirror.Id, Name = mirror.ServerName, ServerType = mirror.ServerTypeId, Guid = mirror.ServerGuid, Ip = mirror.IP, Port = mirror.Port });
                        next.Enqueue(mirror.Id);
                    }
                }
            }

            return result;
        }

        /// <summary>The values of the account's analysis of the kind at the date (the last one for no date); null when there is none.</summary>
        private static Dictionary<string, string> AnalysisValues(int accountId, DateTime? date, string kind, out DateTime analysisDate)
        {
            analysisDate = default(DateTime);
            using (var db = new StoragePlatformEntities())
            {
                var analyses = from a in db.BackupAnalysis
                               join i in db.BackupAnalysisInfo on a.Id equals i.AnalysisId
                               where a.BackupAccountId == accountId && i.Name == AccountEventHelper.KindInfo && i.Value == kind
                               select a;
                if (date.HasValue)
                {
                    analyses = analyses.Where(a => a.LogDateTime == date.Value);
                }

                // Analyses logged at the same time are ordered by Id, so the newest row wins.
                var analysis = analyses.OrderByDescending(a => a.LogDateTime).ThenByDescending(a => a.Id).FirstOrDefault();
                if (analysis == null)
                {
                    return null;
                }

                analysisDate = analysis.LogDateTime;
                // Grouping by name keeps a repeated name from breaking ToDictionary; the last
                // value read is kept.
                return db.BackupAnalysisInfo.Where(i => i.AnalysisId == analysis.Id).ToList()
                    .GroupBy(i => i.Name).ToDictionary(g => g.Key, g => g.Last().Value);
            }
        }

        private static int Int(Dictionary<string, string> values, string name)
        {
            // Values were written with the invariant culture, so they are parsed the same way.
            return values.TryGetValue(name, out var value) ? int.Parse(value, CultureInfo.InvariantCulture) : 0;
        }

        private static long Long(Dictionary<string, string> values, string name)
        {
            return values.TryGetValue(name, out var value) ? long.Parse(value, CultureInfo.InvariantCulture) : 0;
        }
    }
}
