/*
 * Declares an OData controller for backups that holds an entity context and defines no actions.
 */
namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    using Garmevan.StoragePlatform.AccountServer.Models;
    using global::System.Linq;
    using Microsoft.AspNet.OData;

    public class ODataBackupsController : ODataController
    {
        StoragePlatformEntities db = new StoragePlatformEntities();
    }
}
