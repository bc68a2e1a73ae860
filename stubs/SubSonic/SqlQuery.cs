// Stand-in for the SubSonic data-access library (not served by any registry), written from its callers
// in AccountServerProtocol: the query builder new Select(columns).From(table).InnerJoin(..).Where(col).IsEqualTo(v)
// .And(col).In(values) and its ExecuteReader, ExecuteScalar and ExecuteSingle. Values always travel
// as parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace SubSonic
{
    /// <summary>
    /// Only Equals and NotEquals exist in this stub; SubSonic's Comparison enum also has members
    /// such as Like, GreaterThan and LessThan.
    /// </summary>
    public enum Comparison
    {
        Equals,
        NotEquals
    }

    /// <summary>
    /// This stub builds only a SELECT with inner joins and conditions joined by AND. SubSonic's
    /// SqlQuery also offers Or, ordering (OrderAsc, OrderDesc) and paging, none of which this class
    /// has.
    /// </summary>
    public class SqlQuery
    {
        private readonly string[] _columns;
        private TableSchema.Table _from;
        private readonly List<KeyValuePair<TableSchema.TableColumn, TableSchema.TableColumn>> _joins = new List<KeyValuePair<TableSchema.TableColumn, TableSchema.TableColumn>>();
        internal readonly List<Constraint> Constraints = new List<Constraint>();

        protected SqlQuery(string[] columns)
        {
            _columns = columns ?? new string[0];
        }

        public SqlQuery From(TableSchema.Table table)
        {
            _from = table ?? throw new ArgumentNullException(nameof(table));
            return this;
        }

        /// <summary>Joins the table of <paramref name="fromColumn"/> on fromColumn = toColumn.</summary>
        public SqlQuery InnerJoin(TableSchema.TableColumn fromColumn, TableSchema.TableColumn toColumn)
        {
            _joins.Add(new KeyValuePair<TableSchema.TableColumn, TableSchema.TableColumn>(fromColumn, toColumn));
            return this;
        }

        public Constraint Where(string columnName) => AddConstraint(columnName, null);

        public Constraint Where(TableSchema.TableColumn column) => AddConstraint(column.ColumnName, column.Table);

        public Constraint And(string columnName) => AddConstraint(columnName, null);

        public Constraint And(TableSchema.TableColumn column) => AddConstraint(column.ColumnName, column.Table);

        private Constraint AddConstraint(string columnName, TableSchema.Table table)
        {
            var constraint = new Constraint(this, columnName, table);
            Constraints.Add(constraint);
            return constraint;
        }

        public IDataReader ExecuteReader()
        {
            return DataService.ExecuteReader(BuildSelect);
        }

        /// <summary>The first column of the first row; null when there is no row or the value is NULL.</summary>
        public object ExecuteScalar()
        {
            return DataService.Run(BuildSelect, command => DataService.FromDb(command.ExecuteScalar()));
        }

        /// <summary>The first row as a record, or null when there is none.</summary>
        public T ExecuteSingle<T>() where T : ActiveRecord<T>, new()
        {
            using (var reader = ExecuteReader())
            {
                if (!reader.Read())
                    return null;
                var record = new T();
                record.Load(reader);
                return record;
            }
        }

        // ------------------------------------------------------------ SQL

        private IEnumerable<TableSchema.Table> Tables()
        {
            yield return _from;
            foreach (var join in _joins)
                yield return join.Key.Table;
        }

        /// <summary>The column, qualified by the first table of the query that declares it.</summary>
        private string Column(DbProviderFactory factory, string columnName, TableSchema.Table table)
        {
            table = table ?? Tables().FirstOrDefault(t => t.GetColumn(columnName) != null);
            var quoted = DataService.QuoteIdentifier(factory, columnName);
            return table == null ? quoted : DataService.QuoteIdentifier(factory, table.Name) + "." + quoted;
        }

        private DataService.Statement BuildSelect(DbProviderFactory factory)
        {
            if (_from == null)
                throw new InvalidOperationException("The query has no table (From).");
            var statement = new DataService.Statement();
            var sql = new StringBuilder("SELECT ");
            sql.Append(_columns.Length == 0
                ? DataService.QuoteIdentifier(factory, _from.Name) + ".*"
                : string.Join(", ", _columns.Select(c => Column(factory, c, null))));
            sql.Append(" FROM ").Append(DataService.QuoteIdentifier(factory, _from.Name));
            foreach (var join in _joins)
            {
                sql.Append(" INNER JOIN ").Append(DataService.QuoteIdentifier(factory, join.Key.Table.Name))
                   .Append(" ON ").Append(Column(factory, join.Key.ColumnName, join.Key.Table))
                   .Append(" = ").Append(Column(factory, join.Value.ColumnName, join.Value.Table));
            }
            AppendWhere(sql, statement, Constraints.Select(c => c.ToCondition(factory, (name, table) => Column(factory, name, table))));
            statement.Text = sql.ToString();
            return statement;
        }

        internal static void AppendWhere(StringBuilder sql, DataService.Statement statement, IEnumerable<Condition> conditions)
        {
            var first = true;
            foreach (var condition in conditions)
            {
                sql.Append(first ? " WHERE " : " AND ");
                first = false;
                sql.Append(condition.Render(statement));
            }
        }
    }

    /// <summary>A query that returns the given columns, or all columns of its table when none are given.</summary>
    public class Select : SqlQuery
    {
        public Select(params string[] columns)
            : base(columns)
        {
        }
    }

    /// <summary>One condition of a query, completed by IsEqualTo or In.</summary>
    public class Constraint
    {
        private readonly SqlQuery _query;
        private readonly string _columnName;
        private readonly TableSchema.Table _table;
        private object _value;
        private object[] _values;

        internal Constraint(SqlQuery query, string columnName, TableSchema.Table table)
        {
            _query = query;
            _columnName = columnName;
            _table = table;
        }

        /// <summary>
        /// Only IsEqualTo and In complete a condition in this stub. SubSonic's Constraint also has
        /// IsGreaterThan, IsLessThan, Like, IsNull and IsBetweenAnd, among others.
        /// </summary>
        public SqlQuery IsEqualTo(object value)
        {
            _value = value;
            return _query;
        }

        public SqlQuery In(IEnumerable values)
        {
            _values = values.Cast<object>().ToArray();
            return _query;
        }

        internal Condition ToCondition(DbProviderFactory factory, Func<string, TableSchema.Table, string> column)
        {
            return _values != null
                ? Condition.In(column(_columnName, _table), _values)
                : new Condition(column(_columnName, _table), Comparison.Equals, _value);
        }
    }

    /// <summary>column = value, column &lt;&gt; value or column IN (values), rendered with parameters.</summary>
    internal sealed class Condition
    {
        private readonly string _column;
        private readonly Comparison _comparison;
        private readonly object _value;
        private object[] _values;

        public Condition(string column, Comparison comparison, object value)
        {
            _column = column;
            _comparison = comparison;
            _value = value;
        }

        public static Condition In(string column, object[] values)
        {
            return new Condition(column, Comparison.Equals, null) { _values = values };
        }

        public string Render(DataService.Statement statement)
        {
            if (_values != null)
            {
                // An empty list matches no row.
                if (_values.Length == 0)
                    return "1 = 0";
                return _column + " IN (" + string.Join(", ", _values.Select(statement.AddParameter)) + ")";
            }
            var value = _value;
            if (value == null || value == DBNull.Value)
                return _column + (_comparison == Comparison.Equals ? " IS NULL" : " IS NOT NULL");
            return _column + (_comparison == Comparison.Equals ? " = " : " <> ") + statement.AddParameter(value);
        }
    }
}
