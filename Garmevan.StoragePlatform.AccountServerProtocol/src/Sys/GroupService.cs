/*
 * IGroupService implementation whose only member, Test, returns a fixed greeting.
 */
using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Sys
{
    public class GroupService : IGroupService
    {
        public string Test()
        {
            return "Hallo";
        }
    }
}
