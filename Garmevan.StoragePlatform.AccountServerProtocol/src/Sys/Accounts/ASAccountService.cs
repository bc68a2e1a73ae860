/*
 * IASAccountService implementation holding only a settable CommsTestFlag.
 */
using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Sys.Accounts
{
    public class ASAccountService : IASAccountService
    {
        public bool CommsTestFlag { get; set; }
    }
}
