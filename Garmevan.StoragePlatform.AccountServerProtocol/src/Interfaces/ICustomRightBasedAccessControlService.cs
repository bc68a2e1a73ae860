/*
 * Adds read-only views of the group admin, read-only admin and storage admin allowed call lists to
 * IRightBasedAccessControlService; RightBasedAccessControlService implements it.
 */
using System.Collections.ObjectModel;
using Renvinex.Authorization.AccessControl;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Interfaces
{
    public interface ICustomRightBasedAccessControlService : IRightBasedAccessControlService
    {
        ReadOnlyCollection<string> AllowedCallsByGroupAdmin { get; }

        ReadOnlyCollection<string> AllowedCallsByReadOnlyAdmin { get; }

        ReadOnlyCollection<string> AllowedCallsByStorageAdmin { get; }
    }
}
