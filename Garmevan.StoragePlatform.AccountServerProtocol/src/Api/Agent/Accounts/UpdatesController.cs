/*
 * Serves agent module updates to a backup agent. Given an account GUID and a JSON description of
 * the remote machine, it decides whether updates are allowed, gathers the base URLs for artifact
 * downloads, and returns the newest bills of material (BOMs) whose requirements that machine
 * meets. The database context reads the account and server records, IAgentModuleBoms supplies the
 * locally known BOMs, and BOMs sent by the agent are selected using a certificate store created
 * per controller instance. It answers 400 for bad input, 304 when updates are disabled or nothing
 * is newer, 404 when no module matches, and 200 with the module list otherwise.
 */
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.Common.BackupAgent;
using static Garmevan.StoragePlatform.Common.Globals;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Agent.Accounts
{
    /// <summary>
    /// API for serving agent module updates to agents running on remote servers.
    /// </summary>
    public class UpdatesController : ASBaseDbApiController
    {
        private readonly StoragePlatformEntities _context;
        /// <summary>
        /// Built fresh by the constructor for each controller instance and passed to
        /// SelectRemoteBoms when reading BOMs from the request body.
        /// </summary>
        private readonly BomCertificateStore _trustedCertificates;

        /// <summary>
        /// Instantiate an object that occupies the IServiceCollection interface.
        /// </summary>
        /// <param name="dbAccess"></param>
        /// <param name="dbContext"></param>
        /// <param name="agentModuleBoms"></param>
        public UpdatesController(IDbAccess dbAccess, StoragePlatformEntities dbContext, IAgentModuleBoms agentModuleBoms)
            : base(dbAccess)
        {
            _context = dbContext;
            _trustedCertificates = new BomCertificateStore();
            AgentModuleBoms = agentModuleBoms;
        }

        private IAgentModuleBoms AgentModuleBoms { get; }

        /// <summary>
        /// Get module packages for updating a backup agent on a remote machine
        /// </summary>
        /// <param name="accountGuid">Account GUID</param>
        /// <param name="remoteEnvironment">Remote machine environment</param>
        /// <param name="install">When true, the caller wants to install modules rather than update them</param>
        /// <returns>package metadata for bill of material and file identified by a GUID</returns>
        [HttpPost("api/agent/accounts/{accountGuid}/[controller]/")]
        [ProducesResponseType(typeof(dtoAgentModule), StatusCodes.Status200OK)]
        public async Task<IActionResult> Post(string accountGuid, [FromBody] JObject remoteEnvironment, bool? install)
        {
            if (remoteEnvironment == null)
            {
                return BadRequest("Request body must not be empty");
            }

            if (!accountGuid.IsGuid())
            {
                return BadRequest("Account ID must be a valid GUID");
            }

            var accountInfo = await _context.BackupAccountInfo.FirstOrDefaultAsync(a => a.Guid == accountGuid);

            if (accountInfo == null)
            {
                return BadRequest("Account ID must match an existing account");
            }

            if (!install.GetValueOrDefault())
            {
                // The auto-update policy is skipped for installs. Because && binds tighter than
                // ||, updates are refused when the mode is MUSTNOT, or when it is DEFAULT and the
                // global AutoUpdateBackupClient setting is off.
                var autoUpdate = (Common.Enums.AutoUpdateMode)accountInfo.AutoUpdate;
                if (autoUpdate == Common.Enums.AutoUpdateMode.MUSTNOT ||
                    autoUpdate == Common.Enums.AutoUpdateMode.DEFAULT && !ASGlobals.Settings.AutoUpdateBackupClient)
                {
                    Logger.Info("Account {0} in Group {1} is not enabled for automatic updates", accountInfo.AccountName, accountInfo.BackupGroup);
                    return StatusCode(System.Net.HttpStatusCode.NotModified);
                }
            }

            // Sources are added in order: the account's storage server, then this server, then the
            // configured artifact URL.
            var artifactSources = new List<string>();

            // A server whose ServeArtifacts is null counts as serving artifacts; only an explicit
            // false excludes it.
            if (await _context.BackupServer.AnyAsync(s => s.ServerGuid == accountInfo.StorageServerGuid && (s.ServeArtifacts == null || s.ServeArtifacts.Value)))
            {
                AddArtifactSource(artifactSources, accountInfo.StorageServer, (ushort)accountInfo.StorageServerPort);
            }

            if (await _context.BackupServer.AnyAsync(s => s.ServerGuid == BaseSettings.ServerGuid && (s.ServeArtifacts == null || s.ServeArtifacts.Value)))
            {
                var host = Request.Headers.Host;
                var unportedHost = host.RemovePortNumber();
                var port = host.GetPortNumber();

                if (port == 0)
                {
                    port = BaseSettings.PublicPort;
                }

                AddArtifactSource(artifactSources, unportedHost, port);
            }

            // A custom URL overrides the default. It is added only if it is a well-formed absolute
            // URI; otherwise a warning is logged and the list may end up empty.
            var artifactSourceUrl = ASGlobals.Settings.CustomArtifactSourceUrl ?? ASGlobals.ArtifactSourceUrl;

            if (Uri.IsWellFormedUriString(artifactSourceUrl, UriKind.Absolute))
            {
                artifactSources.Add(artifactSourceUrl);
            }
            else
            {
                Logger.Warn("There are no artifact sources available");
            }

            // A request with Cache-Control: no-cache asks AgentModuleBoms to bypass its cache; a
            // missing header counts as false.
            var bypassCache = Request.Headers.CacheControl?.NoCache;
            var bomsList = AgentModuleBoms.GetAgentModuleBoms(bypassCache ?? false);
            var remoteBoms = remoteEnvironment.SelectRemoteBoms(_trustedCertificates);
            // Local and agent-supplied BOMs are merged, filtered to those whose requirements the
            // remote environment meets, and then reduced by SelectLatestBoms.
            var updates = bomsList.Concat(remoteBoms).WhereRequirementsAreMet(remoteEnvironment).SelectLatestBoms().ToList();

            if (updates.Count == 0)
            {
                Logger.Warn("No updates available: no matching agent modules were found");
                return NotFound();
            }

            // We check BOM files to determine if all modules are up-to-date
            if (updates.All(bom => bom.FilePath == null))
            {
                Logger.Info("No updates available: All the latest modules are already on the remote machine");
                return StatusCode(System.Net.HttpStatusCode.NotModified);
            }

            var response = new dtoAgentModule
            {
                artifactRoots = artifactSources,
                boms = updates.ToAgentModules()
            };
            
            return Ok(response);
        }

        private static void AddArtifactSource(ICollection<string> artifactSources, string host, ushort port)
        {
            artifactSources.Add("http://{0}:{1}/api/agent/artifacts/".FormatWith(host, port.ToInvariantString()));
        }
    }
}
