/*
 * Declares group-level limit calls: one takes a group id, a size in GB and whether to apply it to
 * child groups, the other only an id, and both take a CallContext.
 */
using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Group
{
    public interface IASGroupApiService
    {
        void SetGroupLimit(int                  id,
                           int                  maxSizeGB,
                           bool                 setChildren,
                           Garmevan.StoragePlatform.Common.CallContext callContext);

        void SetGroupAccountLimit(int id, Garmevan.StoragePlatform.Common.CallContext callContext);
    }
}
