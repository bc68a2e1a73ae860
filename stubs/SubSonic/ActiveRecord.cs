// Stand-in for the SubSonic data-access library (not served by any registry), written from its callers
// in AccountServerProtocol: the base of the record classes (one row of one table): load by key or by a column, IsNew,
// Save (insert or update) and Delete by key.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace SubSonic
{
    /// <summary>
    /// One row of a table. A record class declares its table in <see cref="GetSchema"/> and reads and
    /// writes its columns with <see cref="GetColumnValue{TValue}"/> and <see cref="SetColumnValue"/>.
    /// </summary>
    public abstract class ActiveRecord<T> where T : ActiveRecord<T>, new()
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        protected ActiveRecord()
        {
            IsNew = true;
        }

        /// <summary>The table this record belongs to.</summary>
        public abstract TableSchema.Table GetSchema();

        /// <summary>True until the record is loaded from, or saved to, the database.</summary>
        public bool IsNew { get; private set; }

        // ------------------------------------------------------------ columns

        protected TValue GetColumnValue<TValue>(string columnName)
        {
            _values.TryGetValue(columnName, out var value);
            return (TValue)DataService.ConvertValue(value, typeof(TValue));
        }

        protected void SetColumnValue(string columnName, object value)
        {
            _values[columnName] = value;
        }

        // ------------------------------------------------------------ loading

        /// <summary>Loads the row whose primary key is <paramref name="keyValue"/>; IsNew stays true if there is none.</summary>
        protected void LoadByKey(object keyValue)
        {
            var key = GetSchema().PrimaryKey ?? throw new InvalidOperationException("Table " + GetSchema().Name + " has no primary key.");
            LoadByParam(key.ColumnName, keyValue);
        }

        /// <summary>Loads the first row whose <paramref name="columnName"/> equals <paramref name="value"/>; IsNew stays true if there is none.</summary>
        protected void LoadByParam(string columnName, object value)
        {
            var schema = GetSchema();
            using (var reader = DataService.ExecuteReader(factory =>
            {
                var statement = new DataService.Statement();
                var sql = new StringBuilder("SELECT * FROM ").Append(DataService.QuoteIdentifier(factory, schema.Name));
                SqlQuery.AppendWhere(sql, statement, new[] { new Condition(DataService.QuoteIdentifier(factory, columnName), Comparison.Equals, value) });
                statement.Text = sql.ToString();
                return statement;
            }))
            {
                if (reader.Read())
                    Load(reader);
            }
        }

        /// <summary>Takes the columns of the reader's current row.</summary>
        internal void Load(IDataRecord record)
        {
            _values.Clear();
            for (int i = 0; i < record.FieldCount; i++)
                _values[record.GetName(i)] = DataService.FromDb(record.GetValue(i));
            IsNew = false;
        }

        // ------------------------------------------------------------ saving

        public void Save()
        {
            if (IsNew)
                Insert();
            else
                Update();
        }

        /// <summary>Saves, recording <paramref name="userName"/> in the table's CreatedBy (new rows) and ModifiedBy columns where it has them.</summary>
        public void Save(string userName)
        {
            var schema = GetSchema();
            if (IsNew && schema.GetColumn("CreatedBy") != null)
                SetColumnValue("CreatedBy", userName);
            if (schema.GetColumn("ModifiedBy") != null)
                SetColumnValue("ModifiedBy", userName);
            Save();
        }

        private IEnumerable<KeyValuePair<string, object>> WritableValues(bool includeKey)
        {
            var schema = GetSchema();
            foreach (var kv in _values)
            {
                var column = schema.GetColumn(kv.Key);
                // Only declared columns are written; an identity column never is.
                if (column == null || column.AutoIncrement || (column.IsPrimaryKey && !includeKey))
                    continue;
                yield return kv;
            }
        }

        private void Insert()
        {
            var schema = GetSchema();
            var key = schema.PrimaryKey;
            var values = WritableValues(true).ToList();
            var id = DataService.Run(factory =>
            {
                var statement = new DataService.Statement();
                var sql = new StringBuilder("INSERT INTO ").Append(DataService.QuoteIdentifier(factory, schema.Name));
                if (values.Count == 0)
                    sql.Append(DataService.IsMySql(factory) ? " () VALUES ()" : " DEFAULT VALUES");
                else
                    sql.Append(" (").Append(string.Join(", ", values.Select(v => DataService.QuoteIdentifier(factory, v.Key))))
                       .Append(") VALUES (").Append(string.Join(", ", values.Select(v => statement.AddParameter(v.Value)))).Append(")");
                if (key != null && key.AutoIncrement)
                    sql.Append(DataService.IsMySql(factory) ? "; SELECT LAST_INSERT_ID()" : "; SELECT CAST(SCOPE_IDENTITY() AS BIGINT)");
                statement.Text = sql.ToString();
                return statement;
            }, command => key != null && key.AutoIncrement ? command.ExecuteScalar() : command.ExecuteNonQuery());

            if (key != null && key.AutoIncrement)
                _values[key.ColumnName] = DataService.FromDb(id);
            IsNew = false;
        }

        private void Update()
        {
            var schema = GetSchema();
            var key = schema.PrimaryKey ?? throw new InvalidOperationException("Table " + schema.Name + " has no primary key.");
            var values = WritableValues(false).ToList();
            if (values.Count == 0)
                return;
            _values.TryGetValue(key.ColumnName, out var keyValue);
            DataService.Run(factory =>
            {
                var statement = new DataService.Statement();
                var sql = new StringBuilder("UPDATE ").Append(DataService.QuoteIdentifier(factory, schema.Name)).Append(" SET ")
                    .Append(string.Join(", ", values.Select(v => DataService.QuoteIdentifier(factory, v.Key) + " = " + statement.AddParameter(v.Value))));
                SqlQuery.AppendWhere(sql, statement, new[] { new Condition(DataService.QuoteIdentifier(factory, key.ColumnName), Comparison.Equals, keyValue) });
                statement.Text = sql.ToString();
                return statement;
            }, command => command.ExecuteNonQuery());
        }

        /// <summary>Deletes the row whose primary key is <paramref name="keyValue"/>; returns the number of rows deleted.</summary>
        public static int Delete(object keyValue)
        {
            var schema = new T().GetSchema();
            var key = schema.PrimaryKey ?? throw new InvalidOperationException("Table " + schema.Name + " has no primary key.");
            return DataService.Run(factory =>
            {
                var statement = new DataService.Statement();
                var sql = new StringBuilder("DELETE FROM ").Append(DataService.QuoteIdentifier(factory, schema.Name));
                SqlQuery.AppendWhere(sql, statement, new[] { new Condition(DataService.QuoteIdentifier(factory, key.ColumnName), Comparison.Equals, keyValue) });
                statement.Text = sql.ToString();
                return statement;
            }, command => command.ExecuteNonQuery());
        }
    }
}
