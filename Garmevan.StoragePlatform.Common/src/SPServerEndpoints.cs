/*
 * Holds a server certificate and a dictionary of endpoint strings. The constructor stores both
 * references as passed. InSecure stays false until a caller sets it.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Renvinex.Utilities.Diagnostics;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
    public class SPServerEndpoints
    {
        public SPServerEndpoints(X509Certificate2 certificate, Dictionary<string, string> endpoints)
        {
            Certificate = certificate;
            Endpoints = endpoints;
        }

        public X509Certificate2 Certificate { get; set; }

        public Dictionary<string, string> Endpoints { get; set; }

        public bool InSecure { get; set; }

    }
}
