using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Text.RegularExpressions;

using MySql.Data.MySqlClient;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>
    /// The given SQL is written for SQL Server; on the MySQL connection this interceptor has MariaDB/MySQL run it:
    /// "EXEC name args" as the procedure call "CALL name(args)", GetUTCDate() as UTC_TIMESTAMP(). It also mends the
    /// LIKE that the MySQL provider writes for StartsWith, EndsWith and Contains on a parameter, the parameter's name
    /// inside a literal ('p__linq__0%'): the pattern is made of the parameter's value, its % and _ escaped, so that the
    /// value is matched as text, as Entity Framework means it. (The given SQL's SQL Server parameter objects become the
    /// provider's in <see cref="MySqlObjectContext"/>, before the command is made.)
    /// </summary>
    public class MySqlCommandInterceptor : DbCommandInterceptor
    {
        private static readonly Regex Exec = new Regex(@"^\s*EXEC\s+(\w+)\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex UtcDate = new Regex(@"\bGetUTCDate\s*\(\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex LikeParameter = new Regex(@"\bLIKE\s+'(%?)(\w+)(%?)'", RegexOptions.IgnoreCase);

        /// <inheritdoc />
        public override void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            Adapt(command);
        }

        /// <inheritdoc />
        public override void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            Adapt(command);
        }

        /// <inheritdoc />
        public override void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
            Adapt(command);
        }

        private static void Adapt(DbCommand command)
        {
            // The provider's queries come as its own command class, on the MySQL connection.
            if (!(command.Connection is MySqlConnection))
            {
                return;
            }

            var text = Exec.Replace(command.CommandText, "CALL $1($2)");
            text = UtcDate.Replace(text, "UTC_TIMESTAMP()");
            text = LikeParameter.Replace(text, m => !command.Parameters.Contains(m.Groups[2].Value) ? m.Value
                : "LIKE CONCAT('" + m.Groups[1].Value + "', REPLACE(REPLACE(REPLACE(@" + m.Groups[2].Value + ", '~', '~~'), '%', '~%'), '_', '~_'), '"
                  + m.Groups[3].Value + "') ESCAPE '~'");
            command.CommandText = text;
        }
    }
}
