/*
 * Plain count records: client counts per type and version, per type and platform, per version
 * alone, and occurrence counts per activity code; only AccountActivity is marked serializable.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
    public class ClientVersion
    {
        public int ClientType;
        public string Version;
        public int ClientCount;
    }

    public class ClientPlatform
    {
        public int ClientType;
        public string Platform;
        public int ClientCount;
    }

    public class ClientVM
    {
        public string Version;
        public int ClientCount;
    }

    [Serializable]
    public class AccountActivity
    {
        public int Activity;
        public int ActivityCount;
    }
}
