/*
 * Gets client updates for a request; both maximum versions are null when omitted, and
 * allowOnlyJreBrandUpdates defaults to true.
 */
using System;
using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.Common
{
    public interface IUpdateManagerGen3
    {
        UpdateResult GetClientUpdates(IClientRequest clientRequest, int? maxProtocolVersion = null, Version maxVersion = null,
            bool allowOnlyJreBrandUpdates = true);
    }
}
