using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Used to transfer (CallContext) information between the different layers during a call.
    /// </summary>
    public class CallContext : ICallContext
    {
        /// <summary>
        /// True if the user has Administrator Privileges. 
        /// Users with Admin privileges should be able to login to the Admin Web, view and change system wide settings. 
        /// They can manage members of the admin backup group.
        /// </summary>
        public bool TopLevelAdmin => Admin && !ReadOnlyAdmin && !GroupAdmin && !StorageAdmin;

        /// <summary>
        /// Admin alone is not enough for TopLevelAdmin: it must not be combined with ReadOnlyAdmin,
        /// GroupAdmin or StorageAdmin.
        /// </summary>
        public bool Admin { get; set; }

        /// <summary>
        /// True if the session is read only. User should not be able to make any changes.
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// True if the user is a read only admin user.
        /// </summary>
        public bool ReadOnlyAdmin { get; set; }

        public bool StorageAdmin { get; set; }

        public bool Agent { get; set; }

        public int? AdminBackupGroup { get; set; }

        public int? UserId { get; set; }

        public int? RoleId { get; set; }

        public int? TenantId { get; set; }

        public bool TenantOwner { get; set; }

        public int? ResellerId { get; set; }

        /// <summary>
        /// The full path of the admin backup group. Populated by the adater, or can be populated by the resolver. null if <see cref="AdminBackupGroup"/> is null.
        /// </summary>
        public string AdminBackupGroupPath { get; set; }

        /// <summary>
        /// Used to store and extra object that allows the app to determine if the user is an Admin or not.
        /// </summary>
        public object Context { get; set; }

        /// <summary>
        /// True if the user is a group admin on group.
        /// </summary>
        public bool GroupAdmin { get; set; }

        /// <summary>
        /// True if the user is mirrored. Therefore do not allow for this user to change stuff.
        /// </summary>
        public bool MirrorUser { get; set; }

        public bool BusyWithAuth { get; set; }

        private string remoteAdr;
        public readonly Stopwatch CallDuration = Stopwatch.StartNew();

        public SPHttpRequest Request { get; set; }
        public SPHttpResponse Response { get; set; }

        public string LocalAddress { get; set; }
        public string Password { get; set; }
        public bool SecureConnection { get; set; }
        public SPHttpSession Session { get; set; }

        // Session with no bearer token.
        public SPHttpSession SSSession { get; set; }
        public bool Populated { get; set; }

        public Stream IOStream { get; set; }

        public int? Generation { get; set; }

        /// <summary>
        /// Starts from the same blank state that Reset gives.
        /// </summary>
        public CallContext()
        {
            Reset();
        }

        /// <summary>
        /// A name set explicitly wins; otherwise the request's user name, and "Anonymous" when
        /// neither is present. Reset sets it empty, which falls through to the request.
        /// </summary>
        public string UserName
        {
            get
            {
                if (!String.IsNullOrEmpty(userName)) return userName;

                var username = Request?.UserName;

                if (string.IsNullOrEmpty(username))
                    username = "Anonymous";

                return username;
            }
            set { userName = value; }
        }

        public string AccountName { get; set; }

        public int RequestCount { get; set; }

        /// <summary>
        /// Returns true for endpoints that have been accessed by users using bearer tokens
        /// or  using tenant user management endpoints.
        /// </summary>
        public bool IsTenantOrBearerUser
        {
            get
            {
                // Either a bearer session or an Authorization header whose scheme is "Bearer " in
                // any case counts, e.g. "bearer abc" matches and "Basic abc" does not.
                if (Session?.HasBearerToken == true)
                    return true;

                if (Request?.RequestHeaders != null)
                {
                    string authorization;
                    if (Request.RequestHeaders.TryGetValue("Authorization", out authorization) && authorization.StartsWith("Bearer ", StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
                return false;
            }
        }

        private string userName;

        /// <summary>
        /// Gets or sets the clients IP address.
        /// </summary>
        /// <value>String in the format of IP:port.</value>
        public string RemoteAddressWithPort
        {
            get
            {
                // Empty or unset reads as "Unknown", so this never returns null or empty.
                if (!string.IsNullOrEmpty(remoteAdr)) return remoteAdr;

                return "Unknown";
            }
            set { remoteAdr = value; }
        }

        /// <summary>
        /// Gets the remote address without the port number eg: removes the :8088 of 1.2.3.4:8088
        /// </summary>
        public string RemoteAddress
        {
            get { return RemoteAddressWithPort.RemovePortNumber(); }
        }

        /// <summary>
        /// Gets the users roles or an empty array if none exists.
        /// </summary>
        ///<remarks>The array could contain "user", "admin", "readonlyadmin", "storageadmin", "readonlystorageadmin", "groupadmin", "readonlygroupadmin", "mirror" and "agent". Every user has the "user" role.</remarks>
        public string[] Roles
        {
            // The session-wide ReadOnly flag, not ReadOnlyAdmin, picks the read-only variants.
            // E.g. Admin and StorageAdmin with ReadOnly set give "user", "readonlyadmin",
            // "readonlystorageadmin".
            get
            {
                var roles = new List<string>();

                roles.Add("user");

                if (Admin)
                {
                    if (ReadOnly)
                        roles.Add("readonlyadmin");
                    else
                        roles.Add("admin");
                }
                
                if (StorageAdmin)
                {
                    if (ReadOnly)
                        roles.Add("readonlystorageadmin");
                    else
                        roles.Add("storageadmin");
                }
                
                if (GroupAdmin)
                {
                    if (ReadOnly)
                        roles.Add("readonlygroupadmin");
                    else
                        roles.Add("groupadmin");
                }

                if (MirrorUser) roles.Add("mirror");

                if (Agent) roles.Add("agent");

                return roles.ToArray();
            }
        }

        /// <summary>
        /// The kind of user, for messages: "group admin", "storage admin", "admin" or "user".
        /// </summary>
        public string TypeOfUser()
        {
            if (GroupAdmin) return "group admin";
            if (StorageAdmin) return "storage admin";
            if (Admin) return "admin";
            return "user";
        }

        public TcpClient Client { get; set; }

        /// <summary>
        /// Resets all the public fields to blank or empty values.
        /// </summary>
        public void Reset()
        {
            UserId = 0;
            Client = null;
            Password = string.Empty;
            UserName = string.Empty;
            RemoteAddressWithPort = string.Empty;

            LocalAddress = string.Empty;
            AdminBackupGroup = null;

            Admin = false;
            GroupAdmin = false;
            AdminBackupGroupPath = null;
            ResellerId = null;
            BusyWithAuth = false;
            SSSession = null;

            MirrorUser = false;
            SecureConnection = false;

            Request = null;
            Response = null;
            Context = null;

            Session = null;

            IOStream = null;

            Generation = null;
            AccountName = null;
            Populated = false;

            // Restarting here makes CallDuration measure from the last reset, not from
            // construction.
            CallDuration.Restart();

            ReadOnly = false;

            ReadOnlyAdmin = false;

            StorageAdmin = false;

            Agent = false;

            RoleId = null;
            TenantId = null;
            TenantOwner = false;

            RequestCount = 0;
        }

        /// <summary>
        /// Called to determine if this request is from the SP console.
        /// </summary>
        /// <returns>Returns true if request is from SP console</returns>
        public bool IsRequestFromSPConsole(Version minVersion = null, Version maxVersion = null)
        {
            // Matches a user agent product name starting with "SPConsole" in any case. With no
            // bounds given, any such console passes.
            string productName = Request?.UserAgentInfo?.ProductName;
            bool result = productName != null && productName.StartsWith("SPConsole", StringComparison.OrdinalIgnoreCase);
            if (!result) return false;
            if (minVersion == null && maxVersion == null) return true;
            // With only maxVersion given, the upper bound is checked.
            if (minVersion == null) return CheckMaxRequestVersion(maxVersion);

            return CheckMinRequestVersion(minVersion) && (maxVersion == null || CheckMaxRequestVersion(maxVersion));
        }

        /// <summary>
        /// Called if the caller wants to verify that the console version does not exceed maxVersion.
        /// </summary>
        private bool CheckMaxRequestVersion(Version maxVersion)
        {
            Version version = Request?.UserAgentInfo?.Version;
            // A missing version is treated as false, so a console without a version
            // fails the check.
            return version != null && version <= maxVersion;
        }

        /// <summary>
        /// Called if the caller wants to verify that the console meets a minimum version requirement.
        /// </summary>
        /// <param name="minVersion">The specified version</param>
        /// <returns>Returns true if version is equal to or bigger than the specified version.</returns>
        private bool CheckMinRequestVersion(Version minVersion)
        {
            Version version = Request?.UserAgentInfo?.Version;
            // As above, a missing version makes this false.
            return version >= minVersion;
        }
    }
}
