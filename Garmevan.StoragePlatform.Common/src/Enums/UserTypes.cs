using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum UserTypes
  {
    /// <summary>
    /// AllUsers is 0, which is what an unset value reads as.
    /// </summary>
    AllUsers,
    ClassicUsers,
    TenantUsers,
    // Members used by the servers' code.
    Classic,
    Tenant
  }
}
