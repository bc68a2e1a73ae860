/*
 * Returns a search portal URL for a group and a platform key.
 */
namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IWebAppsApiService
  {
    string GetSearchPortalUrl(CallContext callContext, string groupGuid, string groupName, string platformKey);
  }
}
