// Stand-in for the SubSonic data-access library (not served by any registry), written from its callers
// in AccountServerProtocol: the description of a table (X.Schema) and of its columns (X.IdColumn), which the record
// classes declare.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SubSonic
{
    public static class TableSchema
    {
        public class Table
        {
            private readonly List<TableColumn> _columns = new List<TableColumn>();

            public Table(string name)
            {
                if (string.IsNullOrEmpty(name))
                    throw new ArgumentException("A table needs a name.", nameof(name));
                Name = name;
            }

            public string Name { get; }

            public IReadOnlyList<TableColumn> Columns => _columns;

            /// <summary>The primary key column, or null.</summary>
            public TableColumn PrimaryKey => _columns.FirstOrDefault(c => c.IsPrimaryKey);

            /// <summary>Declares a column of this table.</summary>
            public TableColumn AddColumn(string columnName, DbType dataType, bool isPrimaryKey = false, bool autoIncrement = false)
            {
                var column = new TableColumn(this, columnName, dataType, isPrimaryKey, autoIncrement);
                _columns.Add(column);
                return column;
            }

            /// <summary>The column with that name (case-insensitive), or null.</summary>
            public TableColumn GetColumn(string columnName)
            {
                return _columns.FirstOrDefault(c => string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public class TableColumn
        {
            internal TableColumn(Table table, string columnName, DbType dataType, bool isPrimaryKey, bool autoIncrement)
            {
                Table = table;
                ColumnName = columnName;
                DataType = dataType;
                IsPrimaryKey = isPrimaryKey;
                AutoIncrement = autoIncrement;
            }

            public Table Table { get; }
            public string ColumnName { get; }
            public DbType DataType { get; }
            public bool IsPrimaryKey { get; }
            public bool AutoIncrement { get; }

            public override string ToString() => ColumnName;
        }
    }
}
