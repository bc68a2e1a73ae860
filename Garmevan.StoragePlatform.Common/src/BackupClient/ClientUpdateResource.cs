/*
 * Plain value struct for one update resource: a type string, a location string and a long size.
 */
namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public struct ClientUpdateResource
    {
        public string UpdateType;
        public string Uri;
        public long Size;
    }
}
