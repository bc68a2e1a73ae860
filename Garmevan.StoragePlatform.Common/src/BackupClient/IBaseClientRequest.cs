/*
 * Carries the fields that every client request shares: account and group identity, password and
 * keys, a numeric limit and a free-form property map, all settable.
 */
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public interface IBaseClientRequest
    {
        string AccountGuid { get; set; }
        string GroupName { get; set; }
        string AccountName { get; set; }
        string Password { get; set; }

        string EncryptionKey { get; set; }
        string GroupKey { get; set; }
        int Limit { get; set; }
        IDictionary<string, string> Properties { get; set; }
    }
}
