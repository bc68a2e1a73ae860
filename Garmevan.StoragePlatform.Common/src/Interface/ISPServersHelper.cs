/*
 * Returns the child servers' properties as a List<BaseServerProperties>.
 */
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPServersHelper
  {
    List<BaseServerProperties> ChildServers();
  }
}
