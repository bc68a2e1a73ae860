using System;
using System.Collections.Generic;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The stored data erasure requests, their files and their audit.</summary>
    public interface IDataErasureDataAccess
    {
        /// <summary>The request; IsNew when there is none.</summary>
        IDataErasure GetDataErasure(Guid erasureGuid);

        /// <summary>
        /// The requests the user sees: with authorised accounts, those holding files of them or created by the user;
        /// else all.
        /// </summary>
        IEnumerable<IDataErasure> GetAllDataErasures(string userName, List<string> authorisedAccounts);

        /// <summary>Stores the request.</summary>
        void SaveDataErasure(IDataErasure erasure);

        /// <summary>Records a change of the request.</summary>
        void WriteAuditRecord(IDataErasure erasure, string userName, string ip, DataErasureAuditAction action, string value);

        /// <summary>The account; IsNew when there is none.</summary>
        BackupAccount GetBackupAccount(string accountGuid);

        /// <summary>Stores a file range of the request.</summary>
        void AddErasureFile(DataErasureFile erasureFile, string userName);

        /// <summary>The accounts the request holds files of.</summary>
        IEnumerable<string> GetAccountGuidsForErasure(Guid erasureGuid);

        /// <summary>The file ranges of the request, of one account when it is given.</summary>
        IEnumerable<IDataErasureFile> GetErasureFiles(Guid erasureGuid, string accountGuid);

        /// <summary>The groups of the accounts the request holds files of (of the one account when it is given).</summary>
        IEnumerable<BackupGroupInfo> GetGroupsForAccountsInErasure(Guid erasureGuid, Guid? accountGuid);
    }
}
