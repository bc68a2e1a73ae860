/*
 * Token request built from credentials, scope, platform and group identifiers and a session. The
 * result comes back as a JObject.
 */
using Newtonsoft.Json.Linq;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IIdentityServerServiceApi
  {
    JObject GetToken(string username, string password, string scope, string platformKey, string groupGuid, string groupName, string session);
  }
}
