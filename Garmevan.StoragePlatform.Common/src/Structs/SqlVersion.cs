/*
 * Holds a SQL server's version, level and edition; absent XML-RPC members stay null.
 */
using System;
using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.Common.Structs
{
    [Serializable]
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class SqlVersion
    {
        public string ProductVersion;
        public string ProductLevel;
        public string Edition;
    }
}
