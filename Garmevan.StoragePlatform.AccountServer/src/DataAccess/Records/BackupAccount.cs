/*
 * Maps one row of the BackupAccount table to an object through SubSonic's ActiveRecord base, which
 * reads and writes each column by the name held in Columns. The static schema is built once by
 * CreateSchema and tells the base which columns exist and their types. Every property passes its
 * column name to GetColumnValue or SetColumnValue, so a name must agree in Columns, CreateSchema
 * and the database. The three constructors either start a new row with defaults or load one by
 * GUID or by id. Audit writes a separate audit row through another data context, apart from saving
 * the account.
 */
using System;
using System.Data;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A backup account (table BackupAccount), as the legacy services read and write it.</summary>
    public class BackupAccount : ActiveRecord<BackupAccount>, IBackupAccount
    {
        /// <summary>
        /// Built when the type is first used and shared by every instance; Schema and GetSchema
        /// both hand out this one object, so CreateSchema runs once.
        /// </summary>
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>A new row, with the values the table's columns that may not be empty start with.</summary>
        public BackupAccount()
        {
            // These defaults fill the non-nullable columns before the first Save. An account made
            // this way starts with backup enabled, neither disabled nor deleted, at generation 0
            // with AutoUpdate 0.
            AutoUpdate = 0;
            Generation = 0;
            Disabled = false;
            Deleted = false;
            BackupEnabled = true;
            // The creation time is taken in UTC when the object is built, not when it is saved, so
            // a row saved later still carries this earlier time.
            CreatedOn = DateTime.UtcNow;
        }

        /// <summary>The account with the GUID; IsNew when there is none.</summary>
        public BackupAccount(string accountGuid)
        {
            // Unlike the parameterless constructor, this sets none of the defaults above, so a
            // GUID with no matching row leaves a new record without them.
            LoadByParam(Columns.Guid, accountGuid);
        }

        /// <summary>The account with the id; IsNew when there is none.</summary>
        public BackupAccount(int accountId)
        {
            // Loads by the key column Id; as with the GUID lookup, no defaults are applied when no
            // row matches.
            LoadByKey(accountId);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            /// <summary>
            /// Each value is both the database column name and the key the properties use, so
            /// changing one changes the column the code asks for.
            /// </summary>
            public const string Id = "Id";
            public const string Guid = "Guid";
            public const string AccountName = "AccountName";
            public const string BackupGroupId = "BackupGroupId";
            public const string BackupServerId = "BackupServerId";
            public const string AutoUpdate = "AutoUpdate";
            public const string Generation = "Generation";
            public const string ClientLastIP = "ClientLastIP";
            public const string Disabled = "Disabled";
            public const string Deleted = "Deleted";
            public const string CreatedOn = "CreatedOn";
            public const string ModifiedOn = "ModifiedOn";
            public const string FixedKey = "FixedKey";
            public const string PasswordHash = "PasswordHash";
            public const string BackupEnabled = "BackupEnabled";
            public const string ClientProtocolVersion = "ClientProtocolVersion";
            public const string Notes = "Notes";
            public const string TypeId = "TypeId";
            public const string Limit = "Limit";
            public const string OverLimit = "OverLimit";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public string Guid { get => GetColumnValue<string>(Columns.Guid); set => SetColumnValue(Columns.Guid, value); }

        public string AccountName { get => GetColumnValue<string>(Columns.AccountName); set => SetColumnValue(Columns.AccountName, value); }

        public int BackupGroupId { get => GetColumnValue<int>(Columns.BackupGroupId); set => SetColumnValue(Columns.BackupGroupId, value); }

        /// <summary>
        /// Nullable, so a row without a storage server reads as null rather than 0.
        /// </summary>
        public int? BackupServerId { get => GetColumnValue<int?>(Columns.BackupServerId); set => SetColumnValue(Columns.BackupServerId, value); }

        public int AutoUpdate { get => GetColumnValue<int>(Columns.AutoUpdate); set => SetColumnValue(Columns.AutoUpdate, value); }

        public int Generation { get => GetColumnValue<int>(Columns.Generation); set => SetColumnValue(Columns.Generation, value); }

        public string ClientLastIP { get => GetColumnValue<string>(Columns.ClientLastIP); set => SetColumnValue(Columns.ClientLastIP, value); }

        public bool Disabled { get => GetColumnValue<bool>(Columns.Disabled); set => SetColumnValue(Columns.Disabled, value); }

        public bool Deleted { get => GetColumnValue<bool>(Columns.Deleted); set => SetColumnValue(Columns.Deleted, value); }

        public DateTime CreatedOn { get => GetColumnValue<DateTime>(Columns.CreatedOn); set => SetColumnValue(Columns.CreatedOn, value); }

        /// <summary>
        /// Nullable like BackupServerId; neither constructor here sets it.
        /// </summary>
        public DateTime? ModifiedOn { get => GetColumnValue<DateTime?>(Columns.ModifiedOn); set => SetColumnValue(Columns.ModifiedOn, value); }

        public string FixedKey { get => GetColumnValue<string>(Columns.FixedKey); set => SetColumnValue(Columns.FixedKey, value); }

        public string PasswordHash { get => GetColumnValue<string>(Columns.PasswordHash); set => SetColumnValue(Columns.PasswordHash, value); }

        /// <summary>Whether the account's client may back up (the account may still log in and restore).</summary>
        public bool BackupEnabled { get => GetColumnValue<bool>(Columns.BackupEnabled); set => SetColumnValue(Columns.BackupEnabled, value); }

        /// <summary>The protocol version of the account's client, as it last told it; null when unknown.</summary>
        public int? ClientProtocolVersion { get => GetColumnValue<int?>(Columns.ClientProtocolVersion); set => SetColumnValue(Columns.ClientProtocolVersion, value); }

        /// <summary>The console's notes on the account.</summary>
        public string Notes { get => GetColumnValue<string>(Columns.Notes); set => SetColumnValue(Columns.Notes, value); }

        /// <summary>The account type: the client type (edition) it was created for.</summary>
        public int TypeId { get => GetColumnValue<int>(Columns.TypeId); set => SetColumnValue(Columns.TypeId, value); }

        /// <summary>The storage limit in MB.</summary>
        public int Limit { get => GetColumnValue<int>(Columns.Limit); set => SetColumnValue(Columns.Limit, value); }

        /// <summary>MB the account holds above its limit (0: none).</summary>
        public long OverLimit { get => GetColumnValue<long>(Columns.OverLimit); set => SetColumnValue(Columns.OverLimit, value); }

        /// <summary>Records an action on the account in its audit trail (AuditBackupAccount).</summary>
        public static void Audit(int accountId, object oldValue, object newValue, string rpcIp, string rpcUser, string action)
        {
            // Opens its own data context on each call and saves at once. The audit row is
            // therefore written whether or not the account itself is ever saved, and it needs only
            // the id, not a loaded BackupAccount.
            using (var db = new StoragePlatformEntities())
            {
                // The entity's constructor takes action, user and IP before the old and new
                // values, in an order different from this method's parameters, so keep the two
                // aligned when editing either. The timestamp is taken in UTC at the moment of the
                // audit.
                db.AuditBackupAccount.Add(new AuditBackupAccounts(accountId, action, rpcUser, rpcIp, oldValue, newValue, DateTime.UtcNow));
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Lists every column in one place, and each DbType must fit its property's type. For
        /// example, OverLimit is Int64 for its long property, while Limit is Int32 for its int
        /// property.
        /// </summary>
        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("BackupAccount");
            // Id alone is added with the two extra true arguments, which set it apart from every
            // other column.
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.Guid, DbType.String);
            table.AddColumn(Columns.AccountName, DbType.String);
            table.AddColumn(Columns.BackupGroupId, DbType.Int32);
            table.AddColumn(Columns.BackupServerId, DbType.Int32);
            table.AddColumn(Columns.AutoUpdate, DbType.Int32);
            table.AddColumn(Columns.Generation, DbType.Int32);
            table.AddColumn(Columns.ClientLastIP, DbType.String);
            table.AddColumn(Columns.Disabled, DbType.Boolean);
            table.AddColumn(Columns.Deleted, DbType.Boolean);
            table.AddColumn(Columns.CreatedOn, DbType.DateTime);
            table.AddColumn(Columns.ModifiedOn, DbType.DateTime);
            table.AddColumn(Columns.FixedKey, DbType.String);
            table.AddColumn(Columns.PasswordHash, DbType.String);
            table.AddColumn(Columns.BackupEnabled, DbType.Boolean);
            table.AddColumn(Columns.ClientProtocolVersion, DbType.Int32);
            table.AddColumn(Columns.Notes, DbType.String);
            table.AddColumn(Columns.TypeId, DbType.Int32);
            table.AddColumn(Columns.Limit, DbType.Int32);
            table.AddColumn(Columns.OverLimit, DbType.Int64);
            return table;
        }
    }

    /// <summary>Rows of the table BackupAccount.</summary>
    public class BackupAccountCollection : ActiveList<BackupAccount, BackupAccountCollection>
    {
    }
}
