/*
 * Takes an HTTP request and its response object for a logs call and returns nothing.
 */
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.Common
{
    public interface ILogsHelper
    {
        void GetLogs(SPHttpRequest httpRequest, SPHttpResponse httpResponse);
    }
}
