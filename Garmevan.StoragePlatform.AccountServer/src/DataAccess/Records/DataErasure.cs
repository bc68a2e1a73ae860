/*
 * Holds one data erasure request as a SubSonic record and tracks, in a private flag, whether the
 * request has changed since it was built, loaded or last saved through IDataErasure. A new request
 * gets a fresh ErasureGuid, the current UTC time as CreatedOn and the Created status. A request
 * looked up by ErasureGuid keeps that guid even when no row is found. Setters go through Set,
 * which raises the flag only on a real change, and the interface's Save stamps ModifiedOn, writes
 * the row and then clears the flag.
 */
using System;
using System.Data;

using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A data erasure request (table DataErasure).</summary>
    public class DataErasure : ActiveRecord<DataErasure>, IDataErasure
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>
        /// True for a freshly built request and after any setter changes a value. Only
        /// IDataErasure.Save clears it, once the base save has returned.
        /// </summary>
        private bool dirty;

        /// <summary>A new request with a new id, Created now.</summary>
        public DataErasure()
        {
            SetColumnValue(Columns.ErasureGuid, Guid.NewGuid());
            SetColumnValue(Columns.CreatedOn, DateTime.UtcNow);
            SetColumnValue(Columns.Status, (int)DataErasureStatus.Created);
            // A new request counts as changed even before any setter runs, so IsDirty is true
            // until its first save through IDataErasure.
            dirty = true;
        }

        /// <summary>The request with the id; IsNew when there is none.</summary>
        public DataErasure(Guid erasureGuid)
        {
            LoadByParam(Columns.ErasureGuid, erasureGuid);
            // With no matching row, the object stays new but keeps the requested guid, so saving
            // it creates a row under that guid. The flag stays false here, so IsDirty reads false
            // until a setter changes something.
            if (IsNew)
            {
                SetColumnValue(Columns.ErasureGuid, erasureGuid);
            }
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string ErasureGuid = "ErasureGuid";
            public const string CreatedBy = "CreatedBy";
            public const string CreatedOn = "CreatedOn";
            public const string ModifiedBy = "ModifiedBy";
            public const string ModifiedOn = "ModifiedOn";
            public const string Reason = "Reason";
            public const string Notes = "Notes";
            public const string Status = "Status";
            public const string ServiceLogs = "ServiceLogs";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id => GetColumnValue<int>(Columns.Id);

        public Guid ErasureGuid => GetColumnValue<Guid>(Columns.ErasureGuid);

        public string CreatedBy { get => GetColumnValue<string>(Columns.CreatedBy); set => Set(Columns.CreatedBy, CreatedBy, value); }

        public DateTime CreatedOn { get => GetColumnValue<DateTime>(Columns.CreatedOn); set => Set(Columns.CreatedOn, CreatedOn, value); }

        /// <summary>
        /// ModifiedBy and ModifiedOn have no setters, and ModifiedOn is written only inside
        /// IDataErasure.Save.
        /// </summary>
        public string ModifiedBy => GetColumnValue<string>(Columns.ModifiedBy);

        public DateTime? ModifiedOn => GetColumnValue<DateTime?>(Columns.ModifiedOn);

        public string Reason { get => GetColumnValue<string>(Columns.Reason); set => Set(Columns.Reason, Reason, value); }

        public string Notes { get => GetColumnValue<string>(Columns.Notes); set => Set(Columns.Notes, Notes, value); }

        public int Status { get => GetColumnValue<int>(Columns.Status); set => Set(Columns.Status, Status, value); }

        public string ServiceLogs { get => GetColumnValue<string>(Columns.ServiceLogs); set => Set(Columns.ServiceLogs, ServiceLogs, value); }

        /// <inheritdoc />
        public bool IsDirty => dirty;

        /// <inheritdoc />
        void IDataErasure.Save(string userName)
        {
            // Explicit interface member, so only callers holding an IDataErasure reach it, and the
            // Save(userName) below binds to the base class's save, not back to this method. If
            // that save throws, the flag is not cleared, and ModifiedOn keeps the new time in
            // memory.
            SetColumnValue(Columns.ModifiedOn, DateTime.UtcNow);
            Save(userName);
            dirty = false;
        }

        private void Set<T>(string column, T oldValue, T value)
        {
            // object.Equals compares the boxed values. Setting Status from 2 to 2, or a null Notes
            // to null, leaves the flag unchanged, while 2 to 3 sets it. The column is written
            // either way.
            if (!Equals(oldValue, value))
            {
                dirty = true;
            }

            SetColumnValue(column, value);
        }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("DataErasure");
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.ErasureGuid, DbType.Guid);
            table.AddColumn(Columns.CreatedBy, DbType.String);
            table.AddColumn(Columns.CreatedOn, DbType.DateTime);
            table.AddColumn(Columns.ModifiedBy, DbType.String);
            table.AddColumn(Columns.ModifiedOn, DbType.DateTime);
            table.AddColumn(Columns.Reason, DbType.String);
            table.AddColumn(Columns.Notes, DbType.String);
            table.AddColumn(Columns.Status, DbType.Int32);
            table.AddColumn(Columns.ServiceLogs, DbType.String);
            return table;
        }
    }

    /// <summary>Rows of the table DataErasure.</summary>
    public class DataErasureCollection : ActiveList<DataErasure, DataErasureCollection>
    {
    }
}
