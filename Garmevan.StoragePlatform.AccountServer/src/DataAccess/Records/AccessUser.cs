using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A console login (table AccessUser), as the legacy XML-RPC service reads it at log-in.</summary>
    public class AccessUser : ActiveRecord<AccessUser>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>An empty row.</summary>
        public AccessUser()
        {
        }

        /// <summary>The first row whose column holds the value; IsNew when there is none.</summary>
        public AccessUser(string columnName, object value)
        {
            LoadByParam(columnName, value);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string Name = "Name";
            public const string TenantId = "TenantId";
            public const string LastLoginTime = "LastLoginTime";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public string Name { get => GetColumnValue<string>(Columns.Name); set => SetColumnValue(Columns.Name, value); }

        public int? TenantId { get => GetColumnValue<int?>(Columns.TenantId); set => SetColumnValue(Columns.TenantId, value); }

        public DateTime? LastLoginTime { get => GetColumnValue<DateTime?>(Columns.LastLoginTime); set => SetColumnValue(Columns.LastLoginTime, value); }

        /// <summary>The tenant of the user; null for a user of no tenant.</summary>
        public Tenant Tenant
        {
            get
            {
                if (TenantId == null)
                {
                    return null;
                }

                var tenant = new Tenant(Tenant.Columns.Id, TenantId.Value);
                return tenant.IsNew ? null : tenant;
            }
        }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("AccessUser");
            table.AddColumn(Columns.Id, DbType.Int32, true);
            table.AddColumn(Columns.Name, DbType.String);
            table.AddColumn(Columns.TenantId, DbType.Int32);
            table.AddColumn(Columns.LastLoginTime, DbType.DateTime);
            return table;
        }
    }
}
