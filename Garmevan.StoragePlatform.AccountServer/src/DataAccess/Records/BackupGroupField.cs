/*
 * Keeps one named value for a backup group. Besides the usual ActiveRecord mapping, the
 * two-argument constructor either finds the group's field by name or prepares a new one. This lets
 * the same call serve for reading the field and for a later insert or update through Save.
 */
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A named value kept for a backup group (table BackupGroupField); SystemUseOnly marks values the console does not show.</summary>
    public class BackupGroupField : ActiveRecord<BackupGroupField>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>A new row.</summary>
        public BackupGroupField()
        {
        }

        /// <summary>The group's field of the name: the stored row, else a new one for them (Save inserts it).</summary>
        public BackupGroupField(int groupId, string fieldName)
        {
            // Matches on both group id and field name; the result comes back as a separate object,
            // which is used only for its Id.
            var existing = new Select().From(schema)
                .Where(Columns.BackupGroupId).IsEqualTo(groupId)
                .And(Columns.FieldName).IsEqualTo(fieldName)
                .ExecuteSingle<BackupGroupField>();
            if (existing != null)
            {
                // Reloading by key puts the stored row into this instance, so a later Save updates
                // that row instead of inserting a second one with the same name.
                LoadByKey(existing.Id);
                return;
            }

            // With no match, the instance stays new and holds only the group id and the name; the
            // caller sets FieldValue and SystemUseOnly before saving.
            BackupGroupId = groupId;
            FieldName = fieldName;
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string BackupGroupId = "BackupGroupId";
            public const string FieldName = "FieldName";
            public const string FieldValue = "FieldValue";
            public const string SystemUseOnly = "SystemUseOnly";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public int BackupGroupId { get => GetColumnValue<int>(Columns.BackupGroupId); set => SetColumnValue(Columns.BackupGroupId, value); }

        public string FieldName { get => GetColumnValue<string>(Columns.FieldName); set => SetColumnValue(Columns.FieldName, value); }

        public string FieldValue { get => GetColumnValue<string>(Columns.FieldValue); set => SetColumnValue(Columns.FieldValue, value); }

        public bool SystemUseOnly { get => GetColumnValue<bool>(Columns.SystemUseOnly); set => SetColumnValue(Columns.SystemUseOnly, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("BackupGroupField");
            // As in the other records, Id alone is given the two extra true arguments.
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.BackupGroupId, DbType.Int32);
            table.AddColumn(Columns.FieldName, DbType.String);
            table.AddColumn(Columns.FieldValue, DbType.String);
            table.AddColumn(Columns.SystemUseOnly, DbType.Boolean);
            return table;
        }
    }
}
