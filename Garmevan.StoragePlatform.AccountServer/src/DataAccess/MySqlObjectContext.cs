using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;

using MySql.Data.MySqlClient;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>
    /// The object context of <see cref="Models.StoragePlatformEntities"/>. The given SQL (Database.ExecuteSqlCommand)
    /// passes SQL Server parameter objects, which the MySQL driver refuses ("Only MySqlParameter objects may be
    /// stored") as Entity Framework adds them to the command, before a command interceptor sees it: on the MySQL
    /// connection they are handed on as MySqlParameter. The command's text is adapted by <see cref="MySqlCommandInterceptor"/>.
    /// </summary>
    public class MySqlObjectContext : ObjectContext
    {
        /// <summary>Creates the context over the entity connection that the name or connection string gives.</summary>
        public MySqlObjectContext(string nameOrConnectionString)
            : base(new EntityConnection(nameOrConnectionString), true)
        {
            // What DbContext gives the object contexts it makes itself: the model's container and these options.
            var containers = MetadataWorkspace.GetItems<EntityContainer>(DataSpace.CSpace);
            if (containers.Count == 1)
            {
                DefaultContainerName = containers[0].Name;
            }
            ContextOptions.LazyLoadingEnabled = true;
            ContextOptions.UseConsistentNullReferenceBehavior = true;
            ContextOptions.UseCSharpNullComparisonBehavior = true;
        }

        /// <inheritdoc />
        public override int ExecuteStoreCommand(TransactionalBehavior transactionalBehavior, string commandText, params object[] parameters)
        {
            return base.ExecuteStoreCommand(transactionalBehavior, commandText, ToProvider(parameters));
        }

        /// <inheritdoc />
        public override Task<int> ExecuteStoreCommandAsync(TransactionalBehavior transactionalBehavior, string commandText, CancellationToken cancellationToken, params object[] parameters)
        {
            return base.ExecuteStoreCommandAsync(transactionalBehavior, commandText, cancellationToken, ToProvider(parameters));
        }

        private object[] ToProvider(object[] parameters)
        {
            if (parameters == null || !(((EntityConnection)Connection).StoreConnection is MySqlConnection))
            {
                return parameters;
            }

            return parameters.Select(p => p is SqlParameter sql ? new MySqlParameter(sql.ParameterName, sql.Value) : p).ToArray();
        }
    }
}
