using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// A session of a backup client for one backup, for one backup (its date is the session's ContextDate).
    /// </summary>
    [Serializable]
    [DataContract]
    public class SPHttpBackupSession : SPHttpSession
    {
    }
}
