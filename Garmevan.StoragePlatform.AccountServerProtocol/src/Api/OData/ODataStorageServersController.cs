/*
 * Serves the StorageServers OData set, scoped by the caller's CallContext. For a group admin it
 * loads the admin's backup group, skipping deleted groups. It returns the servers in that group's
 * storage pool or, when the group has no pool, the group's own backup server. Full admins get
 * every server. Other callers get 403.
 */
#region

using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Http;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;
using Renvinex.Utilities.Strings;

#endregion

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    /// <summary>
    /// The storageadmin role passes this attribute, but the method grants results only for the
    /// GroupAdmin or Admin flag.
    /// </summary>
    [Authorize(Roles = "admin, storageadmin")]
    public class ODataStorageServersController : ODataController
    {
        /*******************************************************************************/

        #region OData Implementation

        private StoragePlatformEntities db = new StoragePlatformEntities();

        /*******************************************************************************/

        [ODataRoute("StorageServers")]
        public IQueryable<StorageServerView> Get()
        {
            if (HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var value)
                && value is CallContext callContext)
            {
                // GroupAdmin is tested before Admin, so a context with both flags gets the scoped
                // view.
                if (callContext.GroupAdmin)
                {
                    var row = db.BackupGroup
                        .Where(g => g.Id == callContext.AdminBackupGroup.Value && !g.Deleted)
                        .Select(g => new { g.StoragePoolId, g.BackupServerId }).FirstOrDefaultAsync().Result;
                    // A row with pool 3 and server 7 becomes (3, 7), and the servers of pool 3 are
                    // returned. A row with no pool and server 7 becomes (null, 7), and only server
                    // 7 is returned.
                    var ids = row == null ? null : new Tuple<Int32?, Int32?>(row.StoragePoolId, row.BackupServerId);
                    if (ids == null)
                    {
                        // A missing or deleted group fails with InvalidDataException rather than
                        // 403.
                        throw new InvalidDataException("AdminBackupGroup not found for {0}".FormatWith(callContext.AdminBackupGroup));
                    }

                    if (ids.Item1 != null)
                    {
                        return db.BackupServerInfo.Where(backupServer => backupServer.StoragePoolId == ids.Item1.Value);
                    }

                    // With no pool, the group's own backup server is used; no servers match if
                    // that id is also null.
                    return db.BackupServerInfo.Where(backupServer => backupServer.Id == ids.Item2);
                }

                if (callContext.Admin)
                {
                    return db.BackupServerInfo.Select(backupServer => backupServer);
                }
            }

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        #endregion
    }
}
