using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A tenant (table Tenants), as the legacy services read it.</summary>
    public class Tenant : ActiveRecord<Tenant>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>An empty row.</summary>
        public Tenant()
        {
        }

        /// <summary>The first row whose column holds the value; IsNew when there is none.</summary>
        public Tenant(string columnName, object value)
        {
            LoadByParam(columnName, value);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string Name = "Name";
            public const string BaseUrl = "BaseUrl";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id => GetColumnValue<int>(Columns.Id);

        public string Name => GetColumnValue<string>(Columns.Name);

        /// <summary>Address of the tenant's console.</summary>
        public string BaseUrl => GetColumnValue<string>(Columns.BaseUrl);

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("Tenants");
            table.AddColumn(Columns.Id, DbType.Int32, true);
            table.AddColumn(Columns.Name, DbType.String);
            table.AddColumn(Columns.BaseUrl, DbType.String);
            return table;
        }
    }
}
