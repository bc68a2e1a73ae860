/*
 * Contract for checking and deleting accounts; retention hours depend on delete reason and mirror
 * role.
 */
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IDeleteAccountsHelper
    {
        void CheckToDelete();
        int DeleteAccounts(string path);
        int GetHoursToKeepDeletedAccount(DeleteReason reason, bool isMirrorServer);
    }
}
