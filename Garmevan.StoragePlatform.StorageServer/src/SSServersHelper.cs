using System.Collections.Generic;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Structs;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>The servers below this storage server: its mirror server, when one is set.</summary>
    public class SSServersHelper : SPServersHelper
    {
        public override List<BaseServerProperties> ChildServers()
        {
            var servers = new List<BaseServerProperties>();
            if (!SSGlobals.Settings.MirrorIP.IsNullOrEmpty())
            {
                servers.Add(new BaseServerProperties
                {
                    Host = SSGlobals.Settings.MirrorIP,
                    Port = SSGlobals.Settings.MirrorPort,
                    ServerGuid = SSGlobals.Settings.MirrorServerGuid,
                    MirrorUser = SSGlobals.Settings.MirrorUser
                });
            }

            return servers;
        }
    }
}
