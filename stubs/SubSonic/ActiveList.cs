// Stand-in for the SubSonic data-access library (not served by any registry), written from its callers
// in AccountServerProtocol: the base of the record collection classes, new XCollection().Where(column, [comparison,]
// value).Load().
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SubSonic
{
    public abstract class ActiveList<ItemType, ListType> : List<ItemType>
        where ItemType : ActiveRecord<ItemType>, new()
        where ListType : ActiveList<ItemType, ListType>, new()
    {
        private readonly List<KeyValuePair<string, KeyValuePair<Comparison, object>>> _where = new List<KeyValuePair<string, KeyValuePair<Comparison, object>>>();

        /// <summary>Keeps only rows whose column equals the value (conditions add up with AND).</summary>
        public ListType Where(string columnName, object value)
        {
            return Where(columnName, Comparison.Equals, value);
        }

        public ListType Where(string columnName, Comparison comparison, object value)
        {
            _where.Add(new KeyValuePair<string, KeyValuePair<Comparison, object>>(columnName, new KeyValuePair<Comparison, object>(comparison, value)));
            return (ListType)this;
        }

        /// <summary>Replaces the list's items with the rows that match its conditions.</summary>
        public ListType Load()
        {
            var schema = new ItemType().GetSchema();
            Clear();
            using (var reader = DataService.ExecuteReader(factory =>
            {
                var statement = new DataService.Statement();
                var sql = new StringBuilder("SELECT * FROM ").Append(DataService.QuoteIdentifier(factory, schema.Name));
                SqlQuery.AppendWhere(sql, statement, _where.Select(w => new Condition(DataService.QuoteIdentifier(factory, w.Key), w.Value.Key, w.Value.Value)));
                statement.Text = sql.ToString();
                return statement;
            }))
            {
                while (reader.Read())
                {
                    var item = new ItemType();
                    item.Load(reader);
                    Add(item);
                }
            }
            return (ListType)this;
        }
    }
}
