using System.IO;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Names of server-backup files that servers keep for each other (a mirror holds its home server's
    /// backup zips and the reverse): a server's files carry the first group of its server GUID, so that a
    /// server can tell the files it received from another server from its own.
    /// </summary>
    public static class RecoveryNames
    {
        /// <summary>The part of a server GUID that names its files on another server; null for no GUID.</summary>
        public static string GetGuidRecoveryPart(this string serverGuid)
        {
            return string.IsNullOrEmpty(serverGuid) ? null : serverGuid.Trim('{', '}').Split('-')[0];
        }

        /// <summary>The name under which this server's file is stored on another server.</summary>
        public static string GetRecoveryFileName(this string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName) + "_" + Globals.BaseSettings.ServerGuid.GetGuidRecoveryPart() + Path.GetExtension(fileName);
        }
    }
}
