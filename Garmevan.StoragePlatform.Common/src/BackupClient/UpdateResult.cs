/*
 * Returns a list of updates with a message. UpdateAvailable is true only when Updates is non-null
 * and non-empty, so a null list and an empty one both mean no update.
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
    public class UpdateResult
    {
        public bool UpdateAvailable => Updates != null && Updates.Count > 0;

        public string InfoMessage;

        public List<ClientUpdate> Updates;
    }
}
