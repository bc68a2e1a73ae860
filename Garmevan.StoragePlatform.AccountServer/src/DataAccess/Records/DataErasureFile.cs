/*
 * Maps one row of the DataErasureFile table through SubSonic's ActiveRecord. Each row names one
 * range of files, by starting file id and count, in one mount point of one account's backup on a
 * given date, and ties that range to an erasure request by ErasureGuid. The six-argument
 * constructor fills every stored field except Id and CreatedBy, while the empty constructor leaves
 * all of them unset.
 */
using System;
using System.Data;

using Garmevan.StoragePlatform.Common.Interface;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A range of files of one mount of one backup of an account that a data erasure request names (table DataErasureFile).</summary>
    public class DataErasureFile : ActiveRecord<DataErasureFile>, IDataErasureFile
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>An empty row.</summary>
        public DataErasureFile()
        {
        }

        /// <summary>A new row: <paramref name="count"/> files from <paramref name="start"/> on, in the mount of the account's backup.</summary>
        public DataErasureFile(Guid erasureGuid, Guid accountGuid, DateTime backupDate, Guid mountPointGuid, int start, int count)
        {
            ErasureGuid = erasureGuid;
            // The account guid goes into a text column in Guid.ToString()'s default form, 32
            // lowercase hex digits in hyphenated groups. Lookups by AccountGuid must compare
            // against that same string form.
            AccountGuid = accountGuid.ToString();
            BackupDate = backupDate;
            MountPointGuid = mountPointGuid;
            // FileId holds the first file of the range and FileCount its length. For example,
            // start 100 and count 5 store FileId 100 and FileCount 5, which the summary above
            // reads as the five files from 100 on. The FileId property is nullable even though
            // this constructor always sets it.
            FileId = start;
            FileCount = count;
            // EraseOption starts at 0 for every row built here, and no other value is chosen in
            // this class.
            EraseOption = 0;
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string ErasureGuid = "ErasureGuid";
            public const string AccountGuid = "AccountGuid";
            public const string BackupDate = "BackupDate";
            public const string MountPointGuid = "MountPointGuid";
            public const string FileId = "FileId";
            public const string FileCount = "FileCount";
            public const string EraseOption = "EraseOption";
            public const string CreatedBy = "CreatedBy";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public string AccountGuid { get => GetColumnValue<string>(Columns.AccountGuid); set => SetColumnValue(Columns.AccountGuid, value); }

        public Guid MountPointGuid { get => GetColumnValue<Guid>(Columns.MountPointGuid); set => SetColumnValue(Columns.MountPointGuid, value); }

        public Guid ErasureGuid { get => GetColumnValue<Guid>(Columns.ErasureGuid); set => SetColumnValue(Columns.ErasureGuid, value); }

        public DateTime BackupDate { get => GetColumnValue<DateTime>(Columns.BackupDate); set => SetColumnValue(Columns.BackupDate, value); }

        public int? FileId { get => GetColumnValue<int?>(Columns.FileId); set => SetColumnValue(Columns.FileId, value); }

        public int FileCount { get => GetColumnValue<int>(Columns.FileCount); set => SetColumnValue(Columns.FileCount, value); }

        public int EraseOption { get => GetColumnValue<int>(Columns.EraseOption); set => SetColumnValue(Columns.EraseOption, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("DataErasureFile");
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.ErasureGuid, DbType.Guid);
            table.AddColumn(Columns.AccountGuid, DbType.String);
            table.AddColumn(Columns.BackupDate, DbType.DateTime);
            table.AddColumn(Columns.MountPointGuid, DbType.Guid);
            table.AddColumn(Columns.FileId, DbType.Int32);
            table.AddColumn(Columns.FileCount, DbType.Int32);
            table.AddColumn(Columns.EraseOption, DbType.Int32);
            table.AddColumn(Columns.CreatedBy, DbType.String);
            return table;
        }
    }

    /// <summary>Rows of the table DataErasureFile.</summary>
    public class DataErasureFileCollection : ActiveList<DataErasureFile, DataErasureFileCollection>
    {
    }
}
