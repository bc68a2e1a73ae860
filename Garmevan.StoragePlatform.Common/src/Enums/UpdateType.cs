/*
 * Update package kinds. Invalid is 0, so an unset value reads as Invalid.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum UpdateType
  {
    Invalid,
    UpdateLoader,
    BackupClient,
    ServicePack,
    Plugin,
    Jre,
    Converter,
    BrandUpdate
  }
}
