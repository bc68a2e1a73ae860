/*
 * The base ChildServers always returns null; since it is virtual, subclasses can override it to
 * supply child servers.
 */
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.Common
{
    public class SPServersHelper : ISPServersHelper
    {
        public virtual List<BaseServerProperties> ChildServers()
        {
            return null;
        }
    }
}
