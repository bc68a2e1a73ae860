using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// One detail line of a client's backup, restore or scan analysis; it is passed on to the account
    /// server's analysis details as the client sent it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AnalysisInfo
    {
    }
}
