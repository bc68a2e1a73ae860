/*
 * Instrumentation contract. It looks up two keys, builds client instrumentation per group and
 * account as a JObject, and sends config to a remote server at a given address.
 */
using Garmevan.StoragePlatform.Common.Sys.Server;
using Newtonsoft.Json.Linq;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IInstrumentationHelper
  {
    string GetInstrumentationKey();
    string GetAuthenticationApiKey();
    JObject GetClientInstrumenation(string instrumentation, string groupName, string accountName);
    void SendInstrumentationConfig(ICommonServerService remoteServer, string address);
  }
}
