/*
 * Maps one row of the DataErasureAudit table, a record of one change to a data erasure request,
 * through SubSonic's ActiveRecord, with a schema built once and shared. The row links to its
 * request only by ErasureGuid, and nothing here loads or checks that request. No field is filled
 * in on construction, so the caller sets the guid, time, user, address, action name and value
 * before saving.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A change of a data erasure request, with who made it (table DataErasureAudit).</summary>
    public class DataErasureAudit : ActiveRecord<DataErasureAudit>
    {
        /// <summary>
        /// Created once per type, when the type is first used, and shared by every row through
        /// Schema and GetSchema.
        /// </summary>
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>A new row.</summary>
        public DataErasureAudit()
        {
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string ErasureGuid = "ErasureGuid";
            /// <summary>
            /// Timestamp is not set automatically, unlike CreatedOn on DataErasure, so the caller
            /// picks both the time and its zone.
            /// </summary>
            public const string Timestamp = "Timestamp";
            public const string AuditUser = "AuditUser";
            /// <summary>
            /// AuditUser and AuditIP are plain strings, with no format check here.
            /// </summary>
            public const string AuditIP = "AuditIP";
            public const string Action = "Action";
            public const string ValueX = "ValueX";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id => GetColumnValue<int>(Columns.Id);

        public Guid ErasureGuid { get => GetColumnValue<Guid>(Columns.ErasureGuid); set => SetColumnValue(Columns.ErasureGuid, value); }

        public DateTime Timestamp { get => GetColumnValue<DateTime>(Columns.Timestamp); set => SetColumnValue(Columns.Timestamp, value); }

        public string AuditUser { get => GetColumnValue<string>(Columns.AuditUser); set => SetColumnValue(Columns.AuditUser, value); }

        public string AuditIP { get => GetColumnValue<string>(Columns.AuditIP); set => SetColumnValue(Columns.AuditIP, value); }

        /// <summary>The DataErasureAuditAction, by name.</summary>
        public string Action { get => GetColumnValue<string>(Columns.Action); set => SetColumnValue(Columns.Action, value); }

        /// <summary>The new value.</summary>
        public string ValueX { get => GetColumnValue<string>(Columns.ValueX); set => SetColumnValue(Columns.ValueX, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("DataErasureAudit");
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.ErasureGuid, DbType.Guid);
            table.AddColumn(Columns.Timestamp, DbType.DateTime);
            table.AddColumn(Columns.AuditUser, DbType.String);
            table.AddColumn(Columns.AuditIP, DbType.String);
            table.AddColumn(Columns.Action, DbType.String);
            table.AddColumn(Columns.ValueX, DbType.String);
            return table;
        }
    }

    /// <summary>Rows of the table DataErasureAudit.</summary>
    public class DataErasureAuditCollection : ActiveList<DataErasureAudit, DataErasureAuditCollection>
    {
    }
}
