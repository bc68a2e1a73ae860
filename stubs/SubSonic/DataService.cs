// Stand-in for the SubSonic data-access library (not served by any registry), written from its callers
// in AccountServerProtocol: opens ADO.NET connections to the account server's database and runs commands on them.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;

namespace SubSonic
{
    /// <summary>
    /// The database that records, queries and stored procedures use: by default the connection string
    /// named "BackupServer" in the application's configuration, through the ADO.NET provider that the
    /// entry names (SQL Server when it names none).
    /// </summary>
    public static class DataService
    {
        private static string _connectionString;
        private static string _providerName;

        /// <summary>The name of the configuration connection string used when none is set here.</summary>
        public const string ConnectionStringName = "BackupServer";

        private const string SqlServerProvider = "Microsoft.Data.SqlClient";

        // Provider names and the factory types that serve them, for providers not registered with
        // DbProviderFactories by the host.
        private static readonly Dictionary<string, string> KnownFactories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { SqlServerProvider, "Microsoft.Data.SqlClient.SqlClientFactory, Microsoft.Data.SqlClient" },
            { "System.Data.SqlClient", "Microsoft.Data.SqlClient.SqlClientFactory, Microsoft.Data.SqlClient" },
            { "MySql.Data.MySqlClient", "MySql.Data.MySqlClient.MySqlClientFactory, MySql.Data" }
        };

        /// <summary>The connection string; read from the configuration when not set.</summary>
        public static string ConnectionString
        {
            get
            {
                if (_connectionString == null)
                {
                    var entry = ConfigurationManager.ConnectionStrings[ConnectionStringName];
                    if (entry == null || string.IsNullOrEmpty(entry.ConnectionString))
                        throw new InvalidOperationException("No connection string \"" + ConnectionStringName + "\" is configured for the database.");
                    return entry.ConnectionString;
                }
                return _connectionString;
            }
            set { _connectionString = value; }
        }

        /// <summary>The ADO.NET provider's invariant name; read from the configuration when not set.</summary>
        public static string ProviderName
        {
            get
            {
                if (_providerName != null)
                    return _providerName;
                var configured = ConfigurationManager.ConnectionStrings[ConnectionStringName]?.ProviderName;
                return string.IsNullOrEmpty(configured) ? SqlServerProvider : configured;
            }
            set { _providerName = value; }
        }

        internal static DbProviderFactory GetFactory()
        {
            var name = ProviderName;
            if (DbProviderFactories.TryGetFactory(name, out var factory))
                return factory;
            if (KnownFactories.TryGetValue(name, out var typeName))
            {
                var type = Type.GetType(typeName, false);
                var instance = type?.GetField("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as DbProviderFactory;
                if (instance != null)
                    return instance;
            }
            throw new InvalidOperationException("The database provider \"" + name + "\" is not available.");
        }

        /// <summary>True when the provider speaks MySQL/MariaDB rather than SQL Server.</summary>
        internal static bool IsMySql(DbProviderFactory factory)
        {
            return factory.GetType().FullName.IndexOf("MySql", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string QuoteIdentifier(DbProviderFactory factory, string name)
        {
            return IsMySql(factory) ? "`" + name.Replace("`", "``") + "`" : "[" + name.Replace("]", "]]") + "]";
        }

        internal static DbConnection OpenConnection(out DbProviderFactory factory)
        {
            factory = GetFactory();
            var connection = factory.CreateConnection();
            connection.ConnectionString = ConnectionString;
            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        /// <summary>A command text with its parameter values (named @p0, @p1, ...).</summary>
        internal sealed class Statement
        {
            public string Text;
            public CommandType CommandType = CommandType.Text;
            public readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();

            public string AddParameter(object value)
            {
                var name = "@p" + Parameters.Count;
                Parameters.Add(new KeyValuePair<string, object>(name, value));
                return name;
            }
        }

        private static DbCommand CreateCommand(DbConnection connection, Statement statement)
        {
            var command = connection.CreateCommand();
            command.CommandText = statement.Text;
            command.CommandType = statement.CommandType;
            foreach (var p in statement.Parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = p.Key;
                parameter.Value = p.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>Runs a command whose text depends on the provider.</summary>
        internal static T Run<T>(Func<DbProviderFactory, Statement> build, Func<DbCommand, T> run)
        {
            using (var connection = OpenConnection(out var factory))
            using (var command = CreateCommand(connection, build(factory)))
                return run(command);
        }

        /// <summary>Runs a command and returns a reader that closes its connection when it is closed.</summary>
        internal static IDataReader ExecuteReader(Func<DbProviderFactory, Statement> build)
        {
            var connection = OpenConnection(out var factory);
            try
            {
                var command = CreateCommand(connection, build(factory));
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        internal static object FromDb(object value)
        {
            return value == DBNull.Value ? null : value;
        }

        /// <summary>A database value as the wanted .NET type (NULL as null or the type's default).</summary>
        internal static object ConvertValue(object value, Type target)
        {
            var underlying = Nullable.GetUnderlyingType(target);
            if (value == null || value == DBNull.Value)
                return target.IsValueType && underlying == null ? Activator.CreateInstance(target) : null;
            var type = underlying ?? target;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(Guid))
                return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
            if (type == typeof(string) && value is Guid g)
                return g.ToString();
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
