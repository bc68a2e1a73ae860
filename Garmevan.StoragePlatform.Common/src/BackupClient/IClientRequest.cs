/*
 * Extends the shared request fields with what describes the calling client: request and protocol
 * numbers, client type and versions, brand and Java runtime details, plugins, settings and key
 * material. BackupOperatorEnabled is the only member without a setter, and it is nullable, so it
 * can be unknown. IUpdateInfoConsumer, IEseUpdateService and IUpdateManagerGen3 take requests as
 * this type.
 */
using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public interface IClientRequest : IBaseClientRequest
    {
        int RequestId { get; set; }
        int ProtocolVersion { get; set; }
        ClientType Type { get; set; }
        Version Version { get; set; }
        int ServicePack { get; set; }
        string Title { get; set; }
        string Brand { get; set; }
        int BrandCompatibilityVersion { get; set; }
        Version BrandVersion { get; set; }
        ClientJavaVM JVM { get; set; }
        byte[] UserKey { get; set; }
        IDictionary<string, string> Settings { get; set; }
        List<ClientPlugin> Plugins { get; set; }
        ClientBackupAnalysis BackupAnalysis { get; set; }
        string InfoString { get; set; }
        string Request { get; set; }
        bool? BackupOperatorEnabled { get; }
        int Generation { get; set; }

        string JreCompatibility { get; set; }

        Version JrePackageVersion { get; set; }
    }
}
