using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// A session of the instant data (virtual restore) agent.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SPHttpInstantDataSession : SPHttpSession
    {
    }
}
