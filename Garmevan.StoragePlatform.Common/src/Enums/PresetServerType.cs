/*
 * Server roles numbered from 1, so 0 names no member. HomeServer and VirtualBackup follow
 * MirrorServer (5) implicitly, taking 6 and 7.
 */
using Garmevan.StoragePlatform.Common.Interface;
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum PresetServerType
  {
    MasterAccountServer = 1,
    StorageServer = 2,
    SlaveAccountServer = 3,
    StandbyAccountServer = 4,
    MirrorServer = 5,
    // Members used by the servers' code.
    HomeServer,
    VirtualBackup
  }
}
