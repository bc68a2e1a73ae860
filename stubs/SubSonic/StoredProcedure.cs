// Stand-in for the SubSonic data-access library (not served by any registry), written from its callers
// in AccountServerProtocol (SPs.GetGroupPathById(..).ExecuteScalar<string>(), SPs.SetCollectionChildrenToAutoLimit(..)
// .Execute(), SPs.GetOverLimitAccounts(..).GetReader()): a call of a stored procedure of the database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SubSonic
{
    public class StoredProcedure
    {
        private readonly List<KeyValuePair<string, object>> _parameters = new List<KeyValuePair<string, object>>();

        public StoredProcedure(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A stored procedure needs a name.", nameof(name));
            Name = name;
        }

        public string Name { get; }

        /// <summary>Adds an input parameter, named as the procedure declares it (e.g. "@Id"), in the order it declares them.</summary>
        public StoredProcedure AddParameter(string name, object value)
        {
            _parameters.Add(new KeyValuePair<string, object>(name.StartsWith("@") ? name : "@" + name, value));
            return this;
        }

        private DataService.Statement Build(DbProviderFactory factory)
        {
            if (DataService.IsMySql(factory))
            {
                // MySQL/MariaDB: CALL with the values in declaration order, which needs no lookup of
                // the procedure's parameters by the driver.
                var call = new DataService.Statement();
                var arguments = _parameters.Select(p => call.AddParameter(p.Value)).ToList();
                call.Text = "CALL " + DataService.QuoteIdentifier(factory, Name) + "(" + string.Join(", ", arguments) + ")";
                return call;
            }
            var statement = new DataService.Statement { Text = Name, CommandType = CommandType.StoredProcedure };
            statement.Parameters.AddRange(_parameters);
            return statement;
        }

        /// <summary>Runs the procedure; returns the number of rows it affected.</summary>
        public int Execute()
        {
            return DataService.Run(Build, command => command.ExecuteNonQuery());
        }

        /// <summary>The first column of the first row the procedure returns, converted to <typeparamref name="TResult"/>.</summary>
        public TResult ExecuteScalar<TResult>()
        {
            return (TResult)DataService.ConvertValue(DataService.Run(Build, command => command.ExecuteScalar()), typeof(TResult));
        }

        /// <summary>The rows the procedure returns; closing the reader closes its connection.</summary>
        public IDataReader GetReader()
        {
            return DataService.ExecuteReader(Build);
        }
    }
}
