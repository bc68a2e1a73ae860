using System.Data.Entity;
using System.Text;

using MySql.Data.Entity;
using MySql.Data.MySqlClient;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>
    /// Entity Framework configuration of <see cref="Models.StoragePlatformEntities"/>: registers the MySQL provider
    /// that the entities use when the database runs on MariaDB/MySQL (<see cref="DBManager.IsMySql"/>).
    /// </summary>
    public class CustomDbConfiguration : DbConfiguration
    {
        /// <summary>Registers the provider services and the provider factory.</summary>
        public CustomDbConfiguration()
        {
            // The MySQL driver reads code pages (latin1 ...) that .NET only has through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            SetProviderServices(DBManager.MySqlProviderName, new MySqlProviderServices());
            SetProviderFactory(DBManager.MySqlProviderName, MySqlClientFactory.Instance);
            AddInterceptor(new TableFunctionInterceptor());
            AddInterceptor(new MySqlCommandInterceptor());
        }
    }
}
