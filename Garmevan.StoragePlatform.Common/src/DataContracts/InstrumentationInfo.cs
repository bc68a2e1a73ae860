/*
 * Carries a platform identifier and a key as a data contract with an empty namespace, so
 * serializers write both members without any namespace.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using NLog;

namespace Garmevan.StoragePlatform.Common.DataContracts
{
    /// <summary>
    /// Instrumentation information to track application and platform use.
    /// </summary>
    [DataContract(Namespace = "")]
    public class InstrumentationInfo
    {
        [DataMember()]
        public string PlatformID
        { get; set; }

        [DataMember()]
        public string Key
        { get; set; }

        public InstrumentationInfo()
        {
        }
    }
}
