/*
 * Carries the data needed to create a client account through IBaseClientRequest. Unlike
 * ClientRequest, EncryptionKey here is a plain string with no byte form, and GroupKey is its own
 * property rather than a Properties entry as in LegacyClientRequest.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public class CreateClientRequest : IBaseClientRequest
    {
        public string AccountGuid { get; set; }

        public string GroupName { get; set; }

        public string AccountName { get; set; }

        public string Password { get; set; }

        public string EncryptionKey { get; set; }

        public string GroupKey { get; set; }

        public int Limit { get; set; }

        public IDictionary<string, string> Properties { get; set; }
    }
}
