/*
 * Exposes HTTP endpoints under api/access/tenants for listing, creating and changing tenants
 * arranged as parents with direct children. Each action starts from the caller context returned by
 * GetCallContext and checks who the caller is and whether they own a tenant. It then reads or
 * writes through the Entity Framework context or the DbAccess layer. Creation and the IMS field
 * changes made by UpdateTenant queue AuditTenants rows, each holding the field name, old and new
 * value, user, remote address and a UTC timestamp, and these are saved together with the change.
 * PutTenant turns IMS on by following a once-off session to a token session, then updates the
 * tenant and migrates the user in one transaction. PatchTenant can only turn IMS off.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OpenIdConnect;
using Garmevan.StoragePlatform.AccountServerProtocol.Exceptions;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Duende.IdentityModel.OidcClient;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities.Strings;
using HttpPatchAttribute = Microsoft.AspNetCore.Mvc.HttpPatchAttribute;
using IActionResult = Microsoft.AspNetCore.Mvc.IActionResult;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Access
{
	/// <summary>
	/// Both roles reach every action; each action then adds its own tenant or owner checks on top.
	/// </summary>
	[Authorize(Roles = "admin,groupadmin")]
	[Route("api/access/[controller]")]
	public class TenantsController : ASBaseDbApiController
	{
		/// <summary>
		/// Used for the direct tenant queries in GetTenants and PostTenant; DbAccess from the base
		/// class handles the other reads, the writes, the audit rows and the transactions.
		/// </summary>
		private readonly StoragePlatformEntities context;
		private readonly IUserAccessLog userAccessLog;
		/// <summary>
		/// Resolves both the once-off session and the token session in PutTenant, and deletes them.
		/// </summary>
		private readonly ISPSessionManager sessionManager;
		private readonly ITenantUserHelper tenantUserHelper;
		/// <summary>
		/// Used only to destroy the token session when saving or committing in PutTenant throws.
		/// </summary>
		private readonly IOidcManager oidcManager;

		public TenantsController(IDbAccess dbAccess, StoragePlatformEntities dbContext,
			ISPSessionManager sessionManager, ITenantUserHelper tenantUserHelper,
			IOidcManager oidcManager, IUserAccessLog userAccessLog = null)
			: base(dbAccess)
		{
			context = dbContext; // Alias to db
			this.sessionManager = sessionManager;
			this.tenantUserHelper = tenantUserHelper;
			this.oidcManager = oidcManager;
			// The access log is optional; a null argument is replaced by a new UserAccessLog, so
			// PutTenant always has one to write to.
			this.userAccessLog = userAccessLog ?? new UserAccessLog();
		}

		[ProducesResponseType(typeof(dtoTenantGet), ((int)HttpStatusCode.OK))]
		[HttpGet]
		public IActionResult GetTenants()
		{
			// Returns one of three shapes. A tenantless caller named admin, in any letter case,
			// gets every root tenant (ParentId null). Any other tenantless caller gets 403. A
			// tenant user gets a one-element array holding their tenant with its direct children
			// nested inside it.
			var callContext = GetCallContext();

			if (!callContext.TenantId.HasValue)
			{
				if (string.Equals(callContext.UserName, "admin", StringComparison.OrdinalIgnoreCase))
				{
					// System admins do not have a tenant ID
					var tenants = context.Tenants.Where(x => !x.ParentId.HasValue).ToArray();

					return Ok(tenants.Select(t => new dtoTenantGet(t, null, true)));
				}

				// If a user without a tenant (a Classic User) then they
				// should be denied access to tenant info
				Logger.Warn($"User {callContext.UserName} is a Classic User and cannot get Tenants");
				return StatusCode(HttpStatusCode.Forbidden);
			}

			var tenantId = callContext.TenantId.Value;

			// One query fetches the caller's tenant and its direct children. For example, tenant 5
			// with children 8 and 9 returns rows 5, 8 and 9, and row 5 is picked out next.
			// Grandchildren are left out because only rows with ParentId equal to tenantId match.
			var children = context.Tenants.Where(x => x.Id == tenantId || x.ParentId == tenantId).ToArray();
			var tenant = children.SingleOrDefault(x => x.Id == tenantId);

			if (tenant == null)
			{
				// Reached when the caller's tenant id has no row; the exception is thrown rather
				// than returned as an action result.
				throw new TenantNotFoundException(tenantId);
			}

			var childTenants = children.Where(x => x.Id != tenantId);
			// Children get a null child list and false for the last argument, while the caller's
			// own tenant gets true.
			var dtos = new[] { new dtoTenantGet(tenant, childTenants.Select(x => new dtoTenantGet(x, null, false)), true) };

			return Ok(dtos);
		}

		[HttpPost]
		[ApiExplorerSettings(IgnoreApi = true)]
		public async Task<IActionResult> PostTenant([FromQuery] bool copyIms, [FromBody] dtoTenantPost tenantCreate)
		{
			// Creates a child of the caller's own tenant, and only a tenant owner may do so.
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}
			var callContext = GetCallContext();
			if (callContext == null) { throw new ArgumentNullException(nameof(callContext)); }
			if (callContext.TenantId == null)
			{
				// If a user without a tenant (a Classic User) then they
				// should be denied access to tenant info
				Logger.Warn($"User {callContext.UserName} is a Classic User and cannot create Tenants");
				return StatusCode(HttpStatusCode.Forbidden);
			}

			// If this user is not the Tenant Owner then exit here.
			if (!callContext.TenantOwner)
			{
				Logger.Error("Authenticated user is not a Tenant Owner");
				return Unauthorized();
			}

			// Make sure no other tenant with the same URL exists
			var tenantExists = context.Tenants.Any(x => x.BaseUrl == tenantCreate.BaseUrl);
			if (tenantExists)
			{
				return BadRequest(GetModelStateError(nameof(tenantCreate.BaseUrl), string.Format(Resources.Tenant_with_URL_x_already_exists, tenantCreate.BaseUrl)));
			}

			// Make sure that parent tenant exists
			var parentId = callContext.TenantId.Value;
			// The parent is always the caller's own tenant; the request body cannot choose it.
			var parent = await context.Tenants.Where(x => x.Id == parentId).SingleOrDefaultAsync();

			if (parent == null)
			{
				return BadRequest(
					GetModelStateError(
						"TenantId",
						string.Format(Resources.Tenant_with_id_x_does_not_exist, parentId)));
			}

			var tenantName = tenantCreate.Name;
			// With copyIms the child inherits the parent's IMS flag, discovery URL, client id,
			// secret and extra options. Without it, IMS starts disabled and all four settings are
			// null.
			var tenant = copyIms ?
				await DbAccess.Tenants.CreateAsync(
					parent.Id,
					tenantName,
					tenantCreate.BaseUrl,
					tenantCreate.ExternalRef,
					parent.ImsEnabled,
					parent.OidDiscoveryUrl,
					parent.ClientId,
					parent.ClientSecret,
					parent.ExtraOptions) :
				await DbAccess.Tenants.CreateAsync(
					parent.Id,
					tenantName,
					tenantCreate.BaseUrl,
					tenantCreate.ExternalRef,
					false,
					null,
					null,
					null,
					null);

			var dto = new dtoTenantGet(tenant, null, false);

			Logger.Info($"New Tenant '{tenantName}' has been added");

			// Audit the 'creation' of a tenant
			var userName = callContext.UserName;
			var remoteAddr = callContext.RemoteAddress;
			// All rows share one timestamp. There is one "Created" row plus one row per field with
			// null as the old value; ClientSecret gets no row. The rows are written by the
			// SaveChangesAsync below.
			var timestamp = DateTime.UtcNow;
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, "Created", userName, remoteAddr, null, null, timestamp));
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(Tenants.ParentId), userName, remoteAddr, null, tenant.ParentId, timestamp));
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(Tenants.Name), userName, remoteAddr, null, tenant.Name, timestamp));
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(Tenants.BaseUrl), userName, remoteAddr, null, tenant.BaseUrl, timestamp));
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(Tenants.ExternalRef), userName, remoteAddr, null, tenant.ExternalRef, timestamp));
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(Tenants.ImsEnabled), userName, remoteAddr, null, tenant.ImsEnabled, timestamp));
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(Tenants.OidDiscoveryUrl), userName, remoteAddr, null, tenant.OidDiscoveryUrl, timestamp));
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(Tenants.ClientId), userName, remoteAddr, null, tenant.ClientId, timestamp));
			DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(Tenants.ExtraOptions), userName, remoteAddr, null, tenant.ExtraOptions, timestamp));
			await DbAccess.SaveChangesAsync(CancellationToken.None);
			
			// Responds 201 with the new tenant's DTO and a location built from GetTenants with the
			// new id as a route value.
			return new CreatedAtActionResult(nameof(GetTenants), "Tenants", new { id = tenant.Id }, dto);
		}

		[HttpPut]
		public async Task<IActionResult> PutTenant([FromUri(Name = "onceoff-session-id")]string onceOffSessionId)
		{
			var callContext = GetCallContext();
			if (callContext == null) { throw new ArgumentNullException(nameof(callContext)); }

			// Extract UserId from onceOffSessionId, and compare to ASP.Net User
			if (!sessionManager.TryGetSession(onceOffSessionId, out var session) ||
			    session.Expire < DateTime.UtcNow)
			{
				Logger.Debug("Once-off session missing or expired");
				return Unauthorized();
			}

			// The once-off session holds the id of a second session, the token session, under
			// "SessionId".
			string tokenSessionId;
			if (session.Properties == null || !session.Properties.TryGetValue("SessionId", out tokenSessionId))
			{
				Logger.Error("Once-off session properties did not contain SessionId");
				return Unauthorized();
			}

			string baseUrl;
			// The value stored under "UserEmail" is kept as baseUrl and later passed to
			// GetTokenResponseContent.
			if (session.Properties == null || !session.Properties.TryGetValue("UserEmail", out baseUrl))
			{
				Logger.Error("Once-off session properties did not contain UserEmail");
				return Unauthorized();
			}

			SPHttpSession tokenSession;
			if (!sessionManager.TryGetSession(tokenSessionId, out tokenSession) ||
			    tokenSession.Expire < DateTime.UtcNow)
			{
				Logger.Debug("Token session missing or expired");
				return Unauthorized();
			}

			// Get Parties
			var sessionHelper = new TenantUserSessionHelper(tokenSession);
			string providerId = null;
			string nameId = null;
			// From this point a failed check also deletes the token session; the earlier checks
			// leave it alone.
			if (!sessionHelper.TryGetClaimsProperties(ref providerId, ref nameId))
			{
				sessionManager.DeleteSession(tokenSession);
				Logger.Error("Bearer Session claims properties not found");
				return Unauthorized();
			}

			int tenantId = 0;
			string onceOffNonce = null;
			ImsInfo imsInfo = null;
			AuthorizeState initialValues = null;
			int? userId = null;
			if (!sessionHelper.TryGetTenantProperties(ref tenantId, ref onceOffNonce, ref imsInfo, ref initialValues, ref userId))
			{
				sessionManager.DeleteSession(tokenSession);
				Logger.Error("Tenant properties not found");
				return Unauthorized();
			}

			// Look up the user saved to the once off session
			var user = await DbAccess.AccessUser.SingleOrDefaultAsync(item => item.Id == userId);

			if (user == null)
			{
				Logger.Error($"User not found with ID {userId}");
				return Unauthorized();
			}

			// The stored user must be the authenticated caller and belong to the session's tenant.
			// They must also own that tenant and have no ProviderId yet.
			if (!string.Equals(callContext.UserName, user.Name, StringComparison.OrdinalIgnoreCase))
			{
				Logger.Error($"Authenticated user {callContext.UserName} does not match OnceOffBearerSession user {user.Name}");
				return Unauthorized();
			}

			if (user.TenantId != tenantId)
			{
				Logger.Error($"Authenticated user TenantId {user.TenantId} does not match OnceOffBearerSession TenantId {tenantId}");
				return Unauthorized();
			}

			// If this user is not the Tenant Owner then exit here.
			if (!user.TenantOwner)
			{
				Logger.Error("Authenticated user is not the Tenant Owner");
				return Unauthorized();
			}

			if (!user.ProviderId.IsNullOrWhiteSpace())
			{
				Logger.Error("Authenticated user should not have an existing ProviderId");
				return Unauthorized();
			}

			// UpdateTenant only changes tracked entities and queues audit rows, and MigrateUser
			// returns the user whose login time is set. The SaveChangesAsync inside the try then
			// writes all of it in one transaction. If saving or committing throws, the token
			// session is destroyed and the exception rethrown. The once-off session is deleted
			// only after a successful commit.
			using (var transaction = DbAccess.BeginTransaction())
			{

				var remoteAddress = callContext.RemoteAddress;
				await UpdateTenant(tenantId, true, imsInfo, DbAccess, callContext.UserName, remoteAddress);
				user = await tenantUserHelper.MigrateUser(tenantId, providerId, nameId, remoteAddress, tenantId);
				try
				{
					user.LastLoginTime = DateTime.UtcNow;
					await DbAccess.SaveChangesAsync(CancellationToken.None);
					transaction.Commit();
					sessionManager.DeleteSession(session);
				}
				catch
				{
					// Destroy the session that was created in the user migration helper
					oidcManager.DestroyBearerTokenSession(tokenSession.Id);
					throw;
				}
			}

			string appId;
			// A missing AppId header leaves an empty id, which the check below replaces with
			// "SPConsole" when the user agent identifies the SP console.
			if (!callContext.Request.RequestHeaders.TryGetValue("AppId", out appId))
			{
				Logger.Warn("AppId property not found");
				appId = string.Empty;
			}

			// Log the Access
			var remoteHost = callContext.RemoteAddress;
			var userAgent = callContext.Request?.UserAgent;
			if (appId.IsNullOrEmpty() &&
			    !userAgent.IsNullOrEmpty() &&
			    new UserAgentInfo(userAgent).IsSPConsole)
			{
				appId = "SPConsole";
			}

			// These come from the token session's hidden properties. A missing referer becomes an
			// empty string, while a missing redirect stays null.
			string refererBaseUrl = null;
			if (!sessionHelper.TryGetHiddenProperty("RefererUrl", ref refererBaseUrl))
			{
				Logger.Warn("RefererBaseUrl property not found");
				refererBaseUrl = string.Empty;
			}
			string redirectUrl = null;
			if (!sessionHelper.TryGetHiddenProperty("RedirectUri", ref redirectUrl))
			{
				Logger.Warn("RedirectUrl property not found");
				redirectUrl = null;
			}
			userAccessLog.LogUserAccessLogin(appId, user.Name, user.Id, userAgent, remoteHost, onceOffNonce, refererBaseUrl, redirectUrl);

			// The caller's own session becomes an SPSession that expires five minutes from now,
			// and the change is saved.
			if (callContext.Session != null)
			{
				// This changes the user from IMS to a normal SP console user.
				callContext.Session.Expire = DateTime.UtcNow.AddMinutes(5); // Extend expiry
				callContext.Session.SessionType = Common.Enums.HttpSessionType.SPSession;
				callContext.Session.SaveSession();
			}

			// The body comes from the token session and the baseUrl value, and is returned as a
			// raw HttpResponseMessage with status 200.
			var response = new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = GetTokenResponseContent(tokenSession, baseUrl),
			};
			return new ResponseMessageResult(response);
		}

		[HttpPatch("{id}")]
		public async Task<IActionResult> PatchTenant(int id, [FromBody] dtoTenantPatch tenantPatch)
		{
			// Only turning IMS off is supported. A null ImsEnabled is a no-op that returns 200,
			// and true is rejected with 400.
			if (tenantPatch == null) { return BadRequest("Invalid input"); }
			var callContext = GetCallContext();

			// If this user is not the Tenant Owner then exit here.
			if (!callContext.TenantOwner)
			{
				Logger.Warn("Authenticated user '{0}' is not a Tenant Owner", callContext.UserName);
				return Unauthorized();
			}

			// Current request is trying update...
			// the tenant it's owned by
			if (callContext.TenantId != id)
			{
				Logger.Warn("Authenticated user '{0}' is not the Owner of the specified Tenant.", callContext.UserName);
				return Unauthorized();
			}

			// and only perform limited field updates
			if (tenantPatch.ImsEnabled == null)
			{
				return Ok();
			}

			if (tenantPatch.ImsEnabled.Value)
			{
				return BadRequest("IMS cannot be enabled using this method.");
			}

			var dbAccess = DbAccess;
			// The database record is checked again, so a user whose tenant or ownership changed
			// since the call context was built is refused.
			var user = await dbAccess.AccessUser.SingleOrDefaultAsync(item => item.Name == callContext.UserName);

			if (user == null || user.TenantId != id || !user.TenantOwner)
			{
				Logger.Error($"Authenticated user '{callContext.UserName}' is no longer able to perform an update of Tenant with Id {id}");
				return Unauthorized();
			}

			using (var transaction = dbAccess.BeginTransaction())
			{
				// Disable IMS on the Tenant and clear the ProviderIds of its IMS users
				await UpdateTenant(user.TenantId.Value, false, new ImsInfo(), dbAccess,
					callContext.UserName, callContext.RemoteAddress);
				var users = (await dbAccess.AccessUser.GetTenantImsUsers(user.TenantId.Value));
				users.ToList().ForEach(item => item.ProviderId = null);
				await dbAccess.SaveChangesAsync(CancellationToken.None);

				transaction.Commit();
			}

			return Ok();
		}

		/// <summary>
		/// Copies imsInfo and the enabled flag onto the tenant, queuing an audit row with old and
		/// new value only for fields that actually change. For example, ImsEnabled going from true
		/// to false adds one row with old true and new false. Nothing is saved here; callers save
		/// inside their own transaction.
		/// </summary>
		private async System.Threading.Tasks.Task UpdateTenant(int tenantId, bool enabled, ImsInfo imsInfo, IDbAccess dbAccess,
			string userName, string remoteAddress)
		{
			var tenant = await dbAccess.Tenants.SingleOrDefaultAsync(tenantId);
			// ClientSecret is overwritten on every call and never gets an audit row.
			tenant.ClientSecret = imsInfo.ClientSecret;
			var timestamp = DateTime.UtcNow;

			if (tenant.ClientId != imsInfo.ClientId)
			{
				dbAccess.AuditTenants.Add(new AuditTenants(tenantId, nameof(Tenants.ClientId), userName, remoteAddress, tenant.ClientId, imsInfo.ClientId, timestamp));
				tenant.ClientId = imsInfo.ClientId;
			}

			if (tenant.OidDiscoveryUrl != imsInfo.OidDiscoveryUrl)
			{
				dbAccess.AuditTenants.Add(new AuditTenants(tenantId, nameof(Tenants.OidDiscoveryUrl), userName, remoteAddress, tenant.OidDiscoveryUrl, imsInfo.OidDiscoveryUrl, timestamp));
				tenant.OidDiscoveryUrl = imsInfo.OidDiscoveryUrl;
			}

			if (tenant.ExtraOptions != imsInfo.ExtraOptions)
			{
				dbAccess.AuditTenants.Add(new AuditTenants(tenantId, nameof(Tenants.ExtraOptions), userName, remoteAddress, tenant.ExtraOptions, imsInfo.ExtraOptions, timestamp));
				tenant.ExtraOptions = imsInfo.ExtraOptions;
			}

			if (tenant.ImsEnabled != enabled)
			{
				dbAccess.AuditTenants.Add(new AuditTenants(tenantId, nameof(Tenants.ImsEnabled), userName, remoteAddress, tenant.ImsEnabled, enabled, timestamp));
				tenant.ImsEnabled = enabled;
			}
		}
	}
}
