/*
 * Cache mode: Disabled is 0 and so the default, Enabled 1, Automatic 2.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum SystemCacheManagement
  {
    Disabled = 0,
    Enabled = 1,
    Automatic = 2,
  }
}
