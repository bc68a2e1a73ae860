/*
 * Request handler given the call context, request and response. It returns a bool outcome.
 */
using Garmevan.StoragePlatform.Common.Sys;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IRestHandler
  {
    bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse);
  }
}
