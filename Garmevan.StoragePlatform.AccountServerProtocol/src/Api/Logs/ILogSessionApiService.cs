/*
 * Extends ILogApiService with one call that returns an HttpSession for the server given as ipPort.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Logs
{
    public interface ILogSessionApiService : ILogApiService
    {
        HttpSession GetLogSessionOnSS(string ipPort);
    }
}
