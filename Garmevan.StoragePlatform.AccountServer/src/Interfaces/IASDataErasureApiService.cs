/*
 * Contract for data erasure requests. A request is created, then changed through PatchDataErasure
 * and UpdateDataErasureFiles, each of which records the acting username and IP. The same request
 * GUID is then used to check a user's permission and to read its files, audit trail, logs and
 * per-account results.
 */
using System;
using System.Collections.Generic;

using Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The data erasure API (api/data/erasures).</summary>
    public interface IASDataErasureApiService
    {
        IDataErasureDataAccess DataAccess { get; set; }

        IDataErasure CreateDataErasureRequest(string reason, string notes, string username, string ip);

        /// <summary>
        /// The permission check arrives as an Action supplied by the caller, which returns no
        /// value.
        /// </summary>
        void PatchDataErasure(Guid erasureGuid, Dictionary<string, string> newValues, string username, string ip, Action checkIfUserHasPermissionToDeleteData);

        bool CheckForSupport(string accountGuid);

        void UpdateDataErasureFiles(Guid erasureGuid, dtoFileErasure fileErasure, string username, string ip);

        IEnumerable<IDataErasureFile> GetDataErasureFiles(Guid erasureGuid, Guid? accountGuid = null);

        /// <summary>
        /// Besides the yes/no answer, groupsNotAllowed returns through the out parameter the names
        /// of the groups that block the deletion.
        /// </summary>
        bool IsUserAllowedToDeleteData(Guid erasureGuid, Guid? accountGuid, string username, bool isGroupAdmin, int? adminBackupGroup, out IEnumerable<string> groupsNotAllowed);

        IEnumerable<dtoErasureAudit> GetDataErasureAudit(Guid erasureGuid);

        string GetDataErasureLogs(Guid erasureGuid);

        /// <summary>The results of the erasure on the servers of each of the accounts (GUIDs) that it concerns.</summary>
        IEnumerable<dtoErasureAccountResults> GetDataErasureResults(Guid erasureGuid, IEnumerable<string> accountGuids);
    }
}
