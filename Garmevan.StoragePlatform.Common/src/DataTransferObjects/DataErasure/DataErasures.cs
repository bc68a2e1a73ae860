/*
 * Defines the JSON shapes for data-erasure requests and results. A request nests erasure, account,
 * backup date and mount, and dtoMount packs a mount's files into an item-range string. Results
 * start as flat dtoErasureResult records, one per erasure, account and server, filled through
 * AddBackup, AddMount and AddItem. dtoErasureResults regroups those records by account, and
 * dtoErasureAccountResults regroups them by server, merging their backups into the nested report.
 * dtoErasureAudit stands apart as a record of one user action on an erasure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common.Extensions;
using Garmevan.StoragePlatform.Common.Interface;
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure
{
    /// <summary>
    /// Per-account part of a results report, built by dtoErasureResults from records that already
    /// share one AccountId.
    /// </summary>
    public class dtoErasureAccountResults {
        public dtoErasureAccountResults() {
        }
        public dtoErasureAccountResults(string accountGuid, IEnumerable<dtoErasureResult> results) {
            this.AccountId = accountGuid;
            // Groups by the (ServerId, ServerType) value tuple, so one server id with two types
            // gives two entries, and each entry concatenates the group's backup lists in input
            // order. The query is deferred: every enumeration, such as serialization, reruns it
            // and sees later changes to the source records.
            this.Servers = results.GroupBy(r => (r.ServerId, r.ServerType)).Select(g => new dtoErasureServerResults(g.Key.ServerId, g.Key.ServerType, g.SelectMany(r => r.Backups)));
        }

        [JsonProperty("accountId")]              public string AccountId { get; set; }
        /// <summary>
        /// AccountName and GroupPath are not set by either constructor and stay null unless
        /// assigned.
        /// </summary>
        [JsonProperty("accountName")]            public string AccountName { get; set; }
        [JsonProperty("groupPath")]              public string GroupPath { get; set; }
        [JsonProperty("servers")]                public IEnumerable<dtoErasureServerResults> Servers { get; set; }

    }
    /// <summary>
    /// One audited action on an erasure, recording who acted, from which IP and when, with the
    /// action and its value; the constructor copies its arguments unchanged.
    /// </summary>
    public class dtoErasureAudit {
        public dtoErasureAudit() { }
        public dtoErasureAudit(Guid erasureGuid, DateTime Timestamp, string User, string Ip, string Action, string Value) {
            this.ErasureId = erasureGuid;
            this.Timestamp = Timestamp;
            this.User = User;
            this.Ip = Ip;
            this.Action = Action;
            this.Value = Value;
        }

        [JsonProperty("erasureId")]           public Guid ErasureId { get; set; }
        [JsonProperty("timestamp")]           public DateTime Timestamp { get; set; }
        [JsonProperty("user")]                public string User { get; set; }
        [JsonProperty("ip")]                  public string Ip { get; set; }

        [JsonProperty("action")]              public string Action { get; set; }
        [JsonProperty("value")]               public string Value { get; set; }
    }
    /// <summary>
    /// One erasure's outcome for a single account on a single server; the request is kept only when
    /// passed, and a null request is left out of the JSON.
    /// </summary>
    public class dtoErasureResult {
        public dtoErasureResult() { }
        public dtoErasureResult(Guid erasureGuid, string accountGuid, string serverGuid, Enums.PresetServerType serverType, dtoFileErasures request = null) {
            this.ErasureId = erasureGuid;
            this.AccountId = accountGuid;
            this.ServerId = serverGuid;
            this.ServerType = serverType;
            this.Request = request;
        }

        [JsonProperty("erasureId")]           public Guid ErasureId { get; set; }
        [JsonProperty("accountId")]           public string AccountId { get; set; }
        [JsonProperty("serverId")]            public string ServerId { get; set; }
        /// <summary>
        /// StringEnumConverter writes the server type as its enum name instead of its number.
        /// </summary>
        [JsonProperty("serverType")]          [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))] public Enums.PresetServerType ServerType { get; set; }
        [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
        public dtoFileErasures              Request { get; set; }

        /// <summary>
        /// Starts as an empty list so AddBackup can append without a null check, and it serializes
        /// as an empty array when nothing was added.
        /// </summary>
        [JsonProperty("backups")]             public List<dtoErasureResultBackup> Backups { get; set; } = new List<dtoErasureResultBackup>();

        /// <summary>
        /// Appends a new backup and returns it so callers can add mounts to it; entries with the
        /// same date are not merged.
        /// </summary>
        public dtoErasureResultBackup AddBackup(DateTime backupDate, string errorMessage = null) {
            var backup = new dtoErasureResultBackup(backupDate, errorMessage);
            Backups.Add(backup);
            return backup;
        }   
    }
    /// <summary>
    /// One backup date within a server's result, holding its mounts or an error message that is
    /// omitted from the JSON when null.
    /// </summary>
    public class dtoErasureResultBackup {
        public dtoErasureResultBackup() { }
        public dtoErasureResultBackup(DateTime backupDate, string errorMessage = null) {
            this.BackupDate = backupDate;
            this.ErrorMessage = errorMessage;
        }

        [JsonProperty("backupDate")]          public DateTime BackupDate { get; set; }
        [JsonProperty("mounts")]              public List<dtoErasureResultMount> Mounts { get; set; } = new List<dtoErasureResultMount>(); 
        [JsonProperty("errorMessage", NullValueHandling = NullValueHandling.Ignore)]        public string ErrorMessage { get; set; }

        /// <summary>
        /// Appends a new mount and returns it for adding items; repeated mount ids give separate
        /// entries.
        /// </summary>
        public dtoErasureResultMount AddMount(Guid mountPointGuid, string errorMessage = null) {
            var mount = new dtoErasureResultMount(mountPointGuid, errorMessage);
            Mounts.Add(mount);
            return mount;
        }
    }
    public class dtoErasureResultItem {
        public dtoErasureResultItem() { }

        public dtoErasureResultItem(int? itemId, string path, string thumbprint, DateTime modified, long size, string errorMessage = null) {
            this.ItemId = itemId;
            this.Path = path;
            this.Thumbprint = thumbprint;
            this.Modified = modified;
            this.Size = size;
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// When the thumbprint equals Thumbprint.Empty, the item gets a null thumbprint and size 0;
        /// otherwise the hash is converted with Conversion.ToHex and the size comes from the
        /// thumbprint.
        /// </summary>
        public dtoErasureResultItem(int? itemId, string path, Renvinex.StoragePlatform.Indexing.Thumbprint thumbprint, DateTime modified, string errorMessage = null) {
            this.ItemId = itemId;
            this.Path = path;
            this.Modified = modified;
            if (thumbprint.Equals(Renvinex.StoragePlatform.Indexing.Thumbprint.Empty)) {
                this.Thumbprint = null;
                this.Size = 0;
            } else {
                this.Thumbprint = Renvinex.Utilities.Strings.Conversion.ToHex((thumbprint).Hash);
                this.Size = thumbprint.Size;
            }
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// itemId is omitted when null, but thumbprint is always written, even as null.
        /// </summary>
        [JsonProperty("itemId", NullValueHandling = NullValueHandling.Ignore)]         public int? ItemId { get; set; }
        [JsonProperty("path")]            public string Path { get; set; }
        [JsonProperty("thumbprint")]      public string Thumbprint { get; set; }
        [JsonProperty("modified")]        public DateTime Modified { get; set; }
        [JsonProperty("size")]            public long Size { get; set; }
        [JsonProperty("errorMessage", NullValueHandling = NullValueHandling.Ignore)]        public string ErrorMessage { get; set; }
    }
    public class dtoErasureResultMount {
        public dtoErasureResultMount() { }
        public dtoErasureResultMount(Guid mountPointGuid, string errormessage = null) {
            this.MountId = mountPointGuid;
            this.ErrorMessage = errormessage;
        }

        [JsonProperty("mountId")]         public Guid MountId { get; set; }
        [JsonProperty("items")]           public List<dtoErasureResultItem> Items { get; set; } = new List<dtoErasureResultItem>();
        [JsonProperty("errorMessage", NullValueHandling = NullValueHandling.Ignore)]        public string ErrorMessage { get; set; }

        /// <summary>
        /// Builds the item from a thumbprint string and an explicit size, appends it and returns
        /// it.
        /// </summary>
        public dtoErasureResultItem AddItem(int? itemId, string path, string thumbprint, DateTime modified, long size, string errorMessage = null) {
            var item = new dtoErasureResultItem(itemId, path, thumbprint, modified, size, errorMessage);
            Items.Add(item);
            return item;
        }
        /// <summary>
        /// Builds the item from an index thumbprint, so size and hash come from that thumbprint,
        /// appends it and returns it.
        /// </summary>
        public dtoErasureResultItem AddItem(int? itemId, string path, Renvinex.StoragePlatform.Indexing.Thumbprint thumbprint, DateTime modified, string errorMessage = null) {
            var item = new dtoErasureResultItem(itemId, path, thumbprint, modified, errorMessage);
            Items.Add(item);
            return item;
        }
    }
    /// <summary>
    /// Top of the results report: one erasure id and its accounts, regrouped from flat per-server
    /// records.
    /// </summary>
    public class dtoErasureResults {
        public dtoErasureResults() {
        }
        public dtoErasureResults(Guid erasureGuid, IEnumerable<dtoErasureResult> results) {
            this.ErasureId = erasureGuid;
            // Groups by AccountId with ordinal string equality, so ids that differ only in case
            // become separate accounts; the account list is built once here, while each account's
            // Servers stays deferred.
            this.Accounts = results.GroupBy(r => r.AccountId).Select(g => new dtoErasureAccountResults(g.Key, g)).ToList();
        }

        [JsonProperty("erasureId")]        public Guid ErasureId { get; set; }
        [JsonProperty("accounts")]         public IEnumerable<dtoErasureAccountResults> Accounts { get; set; }

	}
    /// <summary>
    /// Backups merged from every record for one server and type within an account.
    /// </summary>
    public class dtoErasureServerResults {
        public dtoErasureServerResults() {
        }
        public dtoErasureServerResults(string serverGuid, Enums.PresetServerType serverType, IEnumerable<dtoErasureResultBackup> backups) {
            this.ServerId = serverGuid;
            this.ServerType = serverType;
            this.Backups = backups;
        }

        [JsonProperty("serverId")]           public string ServerId { get; set; }
        [JsonProperty("serverType")]         [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))] public Enums.PresetServerType ServerType { get; set; }
        [JsonProperty("backups")]            public IEnumerable<dtoErasureResultBackup> Backups { get; set; }

    }

    public class dtoFileErasure {
        public dtoFileErasure() { }

        /// <summary>
        /// Groups one account's files by BackupDate and passes each date and its files to
        /// dtoBackup; the query is deferred and rebuilds the groups on each enumeration.
        /// </summary>
        public dtoFileErasure(string accountId, IEnumerable<IDataErasureFile> files) {
            this.AccountId = accountId;
            this.Backups = files.GroupBy(f => f.BackupDate).Select(g => new dtoBackup(g.Key, g));
        }

        [JsonProperty("accountId")]           public string AccountId { get; set; }
        [JsonProperty("backups")]             public IEnumerable<dtoBackup> Backups { get; set; }


    }
    public class dtoFileErasures {
        public dtoFileErasures() {}

        /// <summary>
        /// Splits the flat file list into one entry per AccountGuid; this is deferred too, so
        /// enumerating Erasures twice regroups the files.
        /// </summary>
        public dtoFileErasures(Guid erasureGuid, IEnumerable<IDataErasureFile> files) {
            this.ErasureId = erasureGuid;
            this.Erasures = files.GroupBy(f => f.AccountGuid).Select(g => new dtoFileErasure(g.Key, g));
        }

        [JsonProperty("erasureId")]           public Guid ErasureId { get; set; }
        [JsonProperty("erasures")]            public IEnumerable<dtoFileErasure> Erasures { get; set; }

	}
    public class dtoMount {
        public dtoMount() { }

        public dtoMount(Guid mountPointGuid, IEnumerable<IDataErasureFile> files) {
            this.MountId = mountPointGuid;
            var ordered = files.OrderBy(f => f.FileId);
            // Files are ordered by FileId and passed as (FileId, FileCount) pairs to
            // GetRangeFromItemRanges, whose string becomes ItemRanges; every file needs a FileId,
            // because .Value throws InvalidOperationException on null.
            this.ItemRanges = UtilitiesHelper.GetRangeFromItemRanges(ordered.Select(f => (f.FileId.Value, f.FileCount)));
        }

        [JsonProperty("mountId")]             public Guid MountId { get; set; }
        [JsonProperty("itemRanges")]          public string ItemRanges { get; set; }

        /// <summary>
        /// Passes ItemRanges and the callback to GetItemsFromRange, so the result depends only on
        /// the stored string, and an instance read from JSON behaves the same as one built from
        /// files.
        /// </summary>
        public void GetItems(Action<int, int> newFile) {
            UtilitiesHelper.GetItemsFromRange(ItemRanges, newFile);
        }
    }
}
