/*
 * Per-request state contract. It covers admin, tenant and group role flags and scope, the HTTP
 * request, response and session, the raw IO stream and TCP client, and the caller's account and
 * user identity.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ICallContext
  {
    bool Admin {get; set;}
    bool ReadOnly {get; set;}
    bool ReadOnlyAdmin { get; set; }
    bool StorageAdmin { get; set; }
    bool Agent { get; set; }
    /// <summary>
    /// The nullable ints here and below (group, role, tenant, generation, user) are null when no
    /// value applies. Test HasValue before using them.
    /// </summary>
    int? AdminBackupGroup { get; set; }

    int? RoleId { get; set; }

    int? TenantId { get; set; }
    bool TenantOwner { get; set; }
    string AdminBackupGroupPath { get; set; }

    object Context { get; set; }

    bool GroupAdmin { get; set; }
    bool MirrorUser { get; set; }
    bool BusyWithAuth { get; set; }
    SPHttpRequest Request { get; set; }
    SPHttpResponse Response { get; set; }
    string LocalAddress { get; set; }
    string Password { get; set; }
    bool SecureConnection { get; set; }
    SPHttpSession Session { get; set; }
    bool Populated { get; set; }
    Stream IOStream { get; set; }
    int? Generation { get; set; }
    string AccountName { get; set; }
    int RequestCount { get; set; }
    string UserName { get; set; }
    int? UserId { get; set; }
    /// <summary>
    /// Get-only, as are RemoteAddress and Roles. Code holding an ICallContext can read these three
    /// but cannot assign them through the interface.
    /// </summary>
    bool IsTenantOrBearerUser { get; }
    string RemoteAddressWithPort { get; set; }
    string RemoteAddress { get;  }
    string[] Roles { get; }
    TcpClient Client { get; set; }
    /// <summary>
    /// Reset lets one context object be reused. Call it before the context serves another request.
    /// </summary>
    void Reset();
    /// <summary>
    /// Both version bounds default to null, so a caller may pass one, both or neither.
    /// </summary>
    bool IsRequestFromSPConsole(Version minVersion = null, Version maxVersion = null);
  }
}
