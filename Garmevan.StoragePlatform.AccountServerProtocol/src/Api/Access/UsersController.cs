/*
 * Serves the access-user REST endpoints: list, read, create, update and delete users, and add or
 * remove links between a user and brands. Each lookup of an existing user goes through the Users
 * property, which hides deleted rows and, for group or storage admins, limits results to their
 * backup groups. Create and update run a fixed sequence of checks, and the first failure returns
 * 400 with a model-state error; they then change the entity and add audit rows through the shared
 * context. Audit only adds rows to the context, so a later SaveChangesAsync persists them together
 * with the entity edits.
 */
namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Access
{
  using System;
  using System.Collections.Generic;
  using System.Data.Entity;
  using System.Linq;
  using System.Net;
  using System.Threading.Tasks;
  using Microsoft.AspNetCore.Authorization;
  using Microsoft.AspNetCore.Mvc;
  using Microsoft.AspNetCore.Mvc.ModelBinding;
  using Newtonsoft.Json;
  using System.Web.Http;
  using System.Net.Http;
  using System.Threading;

  using AccountServer;
  using AccountServer.DataTransferObjects;
  using AccountServer.Interfaces;
  using AccountServer.Models;
  using AccountServer.Models.DbAccess;
  using Garmevan.StoragePlatform.Common;
  using Renvinex.Utilities.Strings;
  using Formatting = Renvinex.Utilities.Strings.Formatting;
  using Renvinex.Utilities.Validation;

  /// <summary>
  /// Only callers in the admin, groupadmin or storageadmin roles reach any action; narrower
  /// per-caller scoping is applied in Users and in the create and update checks.
  /// </summary>
  [Authorize(Roles = "admin,groupadmin,storageadmin")]
  [Route("api/access/[controller]")]
  public class UsersController : ASBaseDbApiController
  {
    /// <summary>
    /// One context holds both the user edits and the audit rows, so a single SaveChangesAsync
    /// writes them together.
    /// </summary>
    private readonly StoragePlatformEntities context;
    /// <summary>
    /// Used only by PutUser, to check whether the caller may assign a tenant and to migrate tenant
    /// users after saving.
    /// </summary>
    private readonly ITenantUserHelper tenantUserHelper;
    /// <summary>
    /// Supplies the password complexity check for create and update, and removes access when a user
    /// is deleted.
    /// </summary>
    private readonly IAccessManager accessManager;

    public UsersController(IDbAccess dbAccess, StoragePlatformEntities dbContext, ITenantUserHelper tenantUserHelper, IAccessManager accessManager) : base(dbAccess)
    {
      this.context = dbContext;
      this.tenantUserHelper = tenantUserHelper;
      this.accessManager = accessManager;
    }

    /// <summary>
    /// Builds a new deferred query on each read, so nothing runs until the caller enumerates it or
    /// calls Single/Any on it; the callers add further filters on top of it.
    /// </summary>
    protected IQueryable<AccessUsers> Users
    {
      get
      {
        // Deleted users are never visible through this property, so every endpoint that uses it
        // returns 404 for them.
        var users = this.context.AccessUser.Where(a => a.Deleted == false);
        var callContext = this.GetCallContext();
        // Without a call context no scoping is applied, and every non-deleted user is visible;
        // plain admins are not narrowed either.
        if (callContext != null)
        {
          if (callContext.GroupAdmin || callContext.StorageAdmin)
          {
            // A group or storage admin must have a backup group; if none is set, a plain Exception
            // is thrown rather than a status result.
            if (!callContext.AdminBackupGroup.HasValue)
            {
              throw new Exception(AccountServer.Properties.Resources.The_authenticated__0__does_not_have_a_Backup_Group_assigned.FormatWith(callContext.TypeOfUser()));
            }
            // A user is visible when its group is the caller's own group or one of the groups
            // listed for the caller's user name in BackupGroupByAdminUser. Example: caller group 5
            // with extra rows for 7 and 9 sees users in groups 5, 7 and 9.
            users = users.Where(a => a.AdminBackupGroupId == callContext.AdminBackupGroup || this.context.BackupGroupByAdminUser.Where(aubg => aubg.AccessUser == callContext.UserName).Select(aubg => aubg.Id).Contains(a.AdminBackupGroupId.Value));

            if (!callContext.StorageAdmin)
            {
              // Group admins who are not storage admins never see storage-admin users, so they
              // also cannot read, edit or delete them.
              users = users.Where(u => !u.StorageAdmin);
            }
          }
        }

        return users;
      }
    }

    [HttpGet]
    [ProducesResponseType(typeof(List<dtoAccessUserGet>), 200)]
    public IQueryable<dtoAccessUserGet> GetUsers([FromQuery] int? id, [FromQuery] int? tenantId, [FromQuery] int? adminBackupGroupId, [FromQuery] string externalRef)
    {
      // Projects the scoped query and then filters it; because the result stays IQueryable, the
      // projection and filters run as one query when the framework serialises it. Each filter is
      // skipped when its parameter is absent. Example: only tenantId=3 returns users with TenantId
      // 3, and externalRef must match exactly. AdditionalInfo is never filled here.
      var users = 
        this.Users
        .Select(
          u => new dtoAccessUserGet
          {
            Id = u.Id,
            UserGuid = u.UserGuid,
            Admin = u.Admin,
            AdminBackupGroupId = u.AdminBackupGroupId,
            Description = u.Description,
            FullName = u.FullName,
            Name = u.Name,
            CreatedBy = u.CreatedBy,
            ReadOnly = u.ReadOnly,
            EmailAddress = u.EmailAddress,
            PhoneNumber = u.PhoneNumber,
            StorageAdmin = u.StorageAdmin,
            AccessRoleId = u.AccessRoleId,
            TenantId = u.TenantId,
            ProviderId = u.ProviderId,
            ResellerId = u.ResellerId,
            MarketingOptIn = u.MarketingOptIn,
            ExternalRef = u.ExternalRef,
            Disabled = u.Disabled,
          })
        .Where(u => !id.HasValue || u.Id == id.Value)
        .Where(u => !tenantId.HasValue || u.TenantId == tenantId.Value)
        .Where(u => !adminBackupGroupId.HasValue || u.AdminBackupGroupId == adminBackupGroupId.Value)
        .Where(u => externalRef == null || u.ExternalRef.Equals(externalRef));

      return users;
    }

    /// <summary>
    /// Returns one user by id, optionally with extra info fetched from the user's
    /// AdditionalUserInfoUrl when queryAdditionalInfo is true.
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(dtoAccessUserGet), 200)]
    public async Task<IActionResult> GetUser(int id, [FromQuery] bool queryAdditionalInfo)
    {
      // Lookup goes through the scoped Users query, so a user outside the caller's groups gives
      // the same 404 as a missing one.
      var rec = await this.Users.SingleOrDefaultAsync(u => u.Id == id);

      if (rec == null)
      {
        return this.NotFound();
      }

      // Runs after the 404 check, so the external fetch only happens for a user the caller can
      // see.
      var additionalInfo = await this.GetAdditionalUserInfo(queryAdditionalInfo, rec);

      var accessUser = new dtoAccessUserGet
                         {
                           Id = rec.Id,
                           UserGuid = rec.UserGuid,
                           Admin = rec.Admin,
                           AdminBackupGroupId = rec.AdminBackupGroupId,
                           Description = rec.Description,
                           FullName = rec.FullName,
                           Name = rec.Name,
                           CreatedBy = rec.CreatedBy,
                           ReadOnly = rec.ReadOnly,
                           EmailAddress = rec.EmailAddress,
                           PhoneNumber = rec.PhoneNumber,
                           StorageAdmin = rec.StorageAdmin,
                           AccessRoleId = rec.AccessRoleId,
                           TenantId = rec.TenantId,
                           ProviderId = rec.ProviderId,
                           ResellerId = rec.ResellerId,
                           MarketingOptIn = rec.MarketingOptIn,
                           ExternalRef = rec.ExternalRef,
                           AdditionalInfo = additionalInfo,
                           Disabled = rec.Disabled
                         };

      return this.Ok(accessUser);
    }

    /// <summary>
    /// Returns null when the flag is off, the URL is empty, or the remote answers 404 or any other
    /// non-success status, and logs a warning in the two status cases. A malformed URL makes the
    /// Uri constructor throw, and that exception propagates to the caller.
    /// </summary>
    private async Task<dtoAccessUserGet.AdditionalUserInfo> GetAdditionalUserInfo(bool queryAdditionalInfo, AccessUsers rec)
    {
      if (!queryAdditionalInfo || rec.AdditionalUserInfoUrl.IsNullOrEmpty())
        return null;

      var uri = new Uri(rec.AdditionalUserInfoUrl);
      var response = await uri.GetAsync();

      if (response.StatusCode == HttpStatusCode.NotFound)
      {
        this.Logger.Warn("Could not find addtional user info");
        return null;
      }

      if (!response.IsSuccessStatusCode)
      {
        this.Logger.Warn("Could not retrieve addtional user info, status " + response.StatusCode);
        return null;
      }

      var content = await response.Content.ReadAsStringAsync();
      // The body is read as text and deserialized with Json.NET; content that does not parse as
      // that type throws.
      return JsonConvert.DeserializeObject<dtoAccessUserGet.AdditionalUserInfo>(content);
    }

    /// <summary>
    /// The order of checks matters: tenant users get a generated password and a derived name first,
    /// so the later name checks run against the derived name.
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(dtoAccessUserGet), 201)]
    public async Task<IActionResult> PostUser([FromBody] dtoAccessUserCreate accessUserCreate)
    {
      if (!this.ModelState.IsValid)
      {
        return this.BadRequest(this.ModelState);
      }

      var callContext = this.GetCallContext();

      // Tenant users must reference an existing tenant, must have an email address and must not
      // supply a password.
      if (accessUserCreate.TenantId.HasValue)
      {
        var tenant = this.context.Tenants.FirstOrDefault(a => a.Id == accessUserCreate.TenantId);
        if (tenant == null)
        {
          return this.BadRequest(this.GetModelStateError("TenantId", AccountServer.Properties.Resources.TenantId_is_not_valid));
        }

        if (Formatting.IsNullOrEmpty(accessUserCreate.EmailAddress))
        {
          return this.BadRequest(this.GetModelStateError("EmailAddress", AccountServer.Properties.Resources.An_email_address_must_be_provided_when_creating_a_tenant_user));
        }

        if (!Formatting.IsNullOrEmpty(accessUserCreate.Password))
        {
          return this.BadRequest(this.GetModelStateError("Password", AccountServer.Properties.Resources.Tenant_user_password_can_only_be_set_through_the_ims));
        }

        // A random GUID becomes the password, so the stored hash is never built from an empty
        // value. The password rules below are skipped because TenantId has a value.
        accessUserCreate.Password = Guid.NewGuid().ToString();
        // Any Name sent by the client is replaced by a name built from the email address and the
        // tenant name.
        accessUserCreate.Name = TenantUserHelper.FormatTenantAccessUserName(accessUserCreate.EmailAddress, tenant.Name);
      }

      if (Formatting.IsNullOrEmpty(accessUserCreate.Name))
      {
        return this.BadRequest(this.GetModelStateError("Name", Properties.Resources.Accessuser_name_cannot_be_null_or_empty));
      }

      // Uniqueness is checked against both Name and ClassicUsername and includes deleted rows,
      // because this query is on the raw set and not on Users.
      if (this.context.AccessUser.Any(a => a.Name == accessUserCreate.Name || a.ClassicUsername == accessUserCreate.Name))
      {
        return this.BadRequest(this.GetModelStateError("Name", Properties.Resources.An_accessuser_already_exists_with_this_name));
      }

      // A caller with a custom role forces that role onto the new user and overrides any requested
      // AccessRoleId.
      if (callContext?.RoleId != null)
      {
        accessUserCreate.AccessRoleId = callContext.RoleId.Value;
      }

      // A group or storage admin creating an admin user must place it in their own group or in a
      // group listed for them. Example: caller group 5, request 7 passes only if a
      // BackupGroupByAdminUser row links the caller to 7.
      if (callContext != null && (callContext.GroupAdmin || callContext.StorageAdmin) && accessUserCreate.Admin == true)
      {
        if (!callContext.AdminBackupGroup.HasValue)
        {
          throw new Exception(AccountServer.Properties.Resources.The_authenticated__0__does_not_have_a_Backup_Group_assigned.FormatWith(
                                callContext.TypeOfUser()));
        }

        if (!accessUserCreate.AdminBackupGroupId.HasValue)
        {
          return this.BadRequest(this.GetModelStateError(
            "AdminBackupGroupId",
            Properties.Resources.AdminBackupGroupId_is_a_required_field));
        }

        if (accessUserCreate.AdminBackupGroupId.Value != callContext.AdminBackupGroup.Value &&
            !(await this.context.BackupGroupByAdminUser.AnyAsync(aubg => aubg.AccessUser == callContext.UserName &&
                                                                   aubg.Id == accessUserCreate.AdminBackupGroupId.Value)))
        {
          return this.BadRequest(this.GetModelStateError("AdminBackupGroupId", Properties.Resources.AdminBackupGroupId_is_not_valid));
        }
      }
      else if (accessUserCreate.AdminBackupGroupId.HasValue)
      {
        var collectionExists = await this.context.BackupGroup.AnyAsync(g => g.GroupType == 1 && g.Id == accessUserCreate.AdminBackupGroupId.Value);
        if (!collectionExists)
        {
          return this.BadRequest(this.GetModelStateError("AdminBackupGroupId", Properties.Resources.AdminBackupGroupId_is_not_valid));
        }
      }

      // The check is case-insensitive, so "Admin" and "ADMIN" are also refused. It runs after the
      // uniqueness check, so an existing "admin" row is reported as a duplicate instead.
      if (accessUserCreate.Name.ToLowerInvariant().Equals("admin"))
      {
        return this.BadRequest(this.GetModelStateError("Name", Properties.Resources.The_user__admin__is_a_system_user_and_cannot_be_created_this_way));
      }

      // Only non-tenant users get these password rules: the password is required, must have at
      // least 8 characters and must pass the access manager's complexity check.
      if (!accessUserCreate.TenantId.HasValue)
      {
        if (Formatting.IsNullOrEmpty(accessUserCreate.Password))
        {
          return this.BadRequest(this.GetModelStateError("Password", AccountServer.Properties.Resources.The_password_field_is_required));
        }

        if (accessUserCreate.Password.Length < 8)
        {
          return this.BadRequest(this.GetModelStateError("Password", AccountServer.Properties.Resources.The_password_field_must_have_a_minimum_length_of_8));
        }

        if (!this.accessManager.CheckPasswordComplexity(accessUserCreate.Password))
        {
          return this.BadRequest(this.GetModelStateError("Password", AccountServer.Properties.Resources.Password_complexity_rules_are_not_met));
        }
      }

      // Creating a storage admin needs an admin or storage-admin caller (a null call context
      // passes), an admin backup group, Admin true, ReadOnly not true and an email address.
      if (accessUserCreate.StorageAdmin == true)
      {
        if (callContext != null && !callContext.Admin && !callContext.StorageAdmin)
        {
          if (callContext.GroupAdmin)
          {
            return this.BadRequest(this.GetModelStateError(
              "StorageAdmin",
              Properties.Resources.A_collection_group_admin_may_not_create_a_storage_admin_user));
          }

          return this.BadRequest(this.GetModelStateError(
            "StorageAdmin",
            Properties.Resources.Admin_or_storage_admin_privileges_are_required_to_create_a_storage_admin_user));
        }

        if (!accessUserCreate.AdminBackupGroupId.HasValue)
        {
          return this.BadRequest(this.GetModelStateError(
            "AdminBackupGroupId",
            Properties.Resources.Storage_admin_requires_a_valid_AdminBackupGroupId));
        }

        if (accessUserCreate.Admin != true)
        {
          return this.BadRequest(
            this.GetModelStateError("Admin", Properties.Resources.The_user_must_be_an_admin_to_be_set_as_storage_admin));
        }

        if (accessUserCreate.ReadOnly == true)
        {
          return this.BadRequest(this.GetModelStateError(
            "ReadOnly",
            Properties.Resources.Storage_admin_cannot_have_the_read_only_attribute));
        }

        if (accessUserCreate.EmailAddress.IsNullOrEmpty())
        {
          return this.BadRequest(this.GetModelStateError(
            "EmailAddress",
            Properties.Resources.Storage_admin_requires_an_email_address));
        }
      }

      // The email format is checked only when an address is given; users that are neither tenant
      // users nor storage admins may have none.
      if (!accessUserCreate.EmailAddress.IsNullOrEmpty() && !accessUserCreate.EmailAddress.IsValidEmail())
      {
        return this.BadRequest(this.GetModelStateError("EmailAddress", Properties.Resources.The_email_address_is_not_valid));
      }

      // Only an admin with no backup group may set AdditionalUserInfoUrl; unlike the earlier
      // checks, a null call context is refused here.
      if (!Formatting.IsNullOrEmpty(accessUserCreate.AdditionalUserInfoUrl))
      {
        if (callContext == null || !callContext.Admin || callContext.AdminBackupGroup.HasValue)
        {
          return this.BadRequest(this.GetModelStateError("AdditionalUserInfoUrl", Properties.Resources.Admin_required_to_set_AdditionalUserInfo));
        }
      }

      // One timestamp is used for CreatedOn, ModifiedOn and the creation audit row.
      var timestamp = DateTime.UtcNow;
      var dbUser = new AccessUsers
                       {
                         Name = accessUserCreate.Name,
                         FullName = accessUserCreate.FullName,
                         Description = accessUserCreate.Description,
                         PasswordHash = accessUserCreate.Password.ToMD5Hash().ToBase64(),
                         Admin = accessUserCreate.Admin.GetValueOrDefault(),
                         AdminBackupGroupId = accessUserCreate.AdminBackupGroupId,
                         CreatedOn = timestamp,
                         ModifiedOn = timestamp,
                         CreatedBy = Thread.CurrentPrincipal.Identity.Name,
                         ModifiedBy = Thread.CurrentPrincipal.Identity.Name,
                         Deleted = false,
                         ReadOnly = accessUserCreate.ReadOnly.GetValueOrDefault(),
                         EmailAddress = accessUserCreate.EmailAddress,
                         PhoneNumber = accessUserCreate.PhoneNumber,
                         StorageAdmin = accessUserCreate.StorageAdmin.GetValueOrDefault(),
                         AccessRoleId = accessUserCreate.AccessRoleId,
                         TenantId = accessUserCreate.TenantId,
                         ProviderId = null,
                         ClassicUsername = null,
                         ResellerId = accessUserCreate.ResellerId,
                         MarketingOptIn = accessUserCreate.MarketingOptIn,
                         ExternalRef = accessUserCreate.ExternalRef,
                         AdditionalUserInfoUrl = accessUserCreate.AdditionalUserInfoUrl,
                         UserGuid = Guid.NewGuid()
                       };

      this.context.AccessUser.Add(dbUser);
      // The first save gives dbUser its database Id, which the audit row needs; the second save
      // persists that audit row.
      await this.context.SaveChangesAsync();
      this.Audit(dbUser.Id, "Created", null, null, timestamp);
      await this.context.SaveChangesAsync();

      // The response holds a subset of fields; ReadOnly, EmailAddress, StorageAdmin, ExternalRef
      // and Disabled keep their defaults here.
      var result = new dtoAccessUserGet
                         {
                           Id = dbUser.Id,
                           UserGuid = dbUser.UserGuid,
                           Admin = dbUser.Admin,
                           AdminBackupGroupId = dbUser.AdminBackupGroupId,
                           Description = dbUser.Description,
                           FullName = dbUser.FullName,
                           Name = dbUser.Name,
                           CreatedBy = dbUser.CreatedBy,
                           AccessRoleId = dbUser.AccessRoleId,
                           TenantId = dbUser.TenantId,
                           ProviderId = dbUser.ProviderId,
                           ResellerId = dbUser.ResellerId,
                           MarketingOptIn = dbUser.MarketingOptIn,
                           PhoneNumber = dbUser.PhoneNumber,
                         };

      this.Logger.Info("New AccessUser '{0}' has been added by '{1}'".FormatWith(dbUser.Name, dbUser.CreatedBy));
      // Returns 201 with a location that points to GetUser for the new id.
      return new CreatedAtActionResult("GetUser", "Users", new { id = dbUser.Id }, result);
    }

    /// <summary>
    /// Applies a partial update: most fields are left unchanged when sent as null, and each change
    /// is audited with its old and new value before assignment. All checks run before any save;
    /// once one check fails, nothing is saved, even if earlier fields were already changed in
    /// memory.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> PutUser(int id, [FromBody] dtoAccessUserCreate accessUserEdit)
    {
      if (!this.ModelState.IsValid)
      {
        return this.BadRequest(this.ModelState);
      }

      // The scoped lookup means callers can only edit users they can see; others get 404.
      var dbUser = await this.Users.SingleOrDefaultAsync(u => u.Deleted == false && u.Id == id);
      if (dbUser == null)
      {
        return this.NotFound();
      }

      // The tenant before this request is kept so that MigrateUser can be told where the user came
      // from.
      var oldTenantId = dbUser.TenantId;

      // Name cannot be changed; sending null or the same name is accepted.
      if (accessUserEdit.Name != null && accessUserEdit.Name != dbUser.Name)
      {
        return this.BadRequest(this.GetModelStateError("Name", Properties.Resources.Accessuser_name_cannot_be_changed));
      }

      var callContext = this.GetCallContext();

      // Branch for putting a user that has no tenant into one: the tenant must exist and the
      // helper must allow the caller to assign it.
      if (accessUserEdit.TenantId.HasValue && !dbUser.TenantId.HasValue)
      {
        var assignedTenant = this.context.Tenants.FirstOrDefault(a => a.Id == accessUserEdit.TenantId);
        if (assignedTenant == null)
        {
          return this.BadRequest(this.GetModelStateError("TenantId", AccountServer.Properties.Resources.TenantId_is_not_valid));
        }

        string error = null;
        // The helper's error text is only logged; the client gets the generic invalid-tenant
        // error.
        if (!this.tenantUserHelper.UserCanAssignTenant(callContext.UserName, callContext.TenantId, assignedTenant, ref error))
        {
          this.Logger.Warn(error);
          return this.BadRequest(this.GetModelStateError("TenantId", AccountServer.Properties.Resources.TenantId_is_not_valid));
        }

        // True when the stored address is empty. In that case the request must supply one and it
        // is used; otherwise the stored address is kept for the tenant checks.
        var emailAddressChanged = Formatting.IsNullOrEmpty(dbUser.EmailAddress);

        if (emailAddressChanged && Formatting.IsNullOrEmpty(accessUserEdit.EmailAddress))
        {
          return this.BadRequest(this.GetModelStateError("EmailAddress", AccountServer.Properties.Resources.An_email_address_must_be_provided_when_creating_a_tenant_user));
        }

        var emailAddress = emailAddressChanged ? accessUserEdit.EmailAddress : dbUser.EmailAddress;

        if (!emailAddress.IsValidEmailAddedRegExCheck())
        {
          return this.BadRequest(this.GetModelStateError("EmailAddress", Properties.Resources.The_email_address_is_not_valid));
        }

        // Checks that no non-deleted user in the target tenant has this address and that the
        // derived tenant username is free.
        var (availability, errorModelState) = 
          await this.CheckTenantUserConstraints(accessUserEdit.TenantId.Value, emailAddress, assignedTenant.Name);
        
        if (!availability)
        {
          return this.BadRequest(errorModelState);
        }

        if (emailAddressChanged)
        {
          this.Audit(dbUser.Id, "Email Address", dbUser.EmailAddress, emailAddress);

          dbUser.EmailAddress = emailAddress;
          // Clearing the request's address makes the later email block skip, so the address is not
          // validated or audited a second time.
          accessUserEdit.EmailAddress = null;
        }

        // A user moved into a tenant loses any ProviderId.
        dbUser.ProviderId = null;

        dbUser.TenantId = accessUserEdit.TenantId;
        this.Audit(id, "TenantId", string.Empty, dbUser.TenantId.ToString());
      }
      else if (accessUserEdit.TenantId.HasValue && accessUserEdit.TenantId != dbUser.TenantId)
      {
        return this.BadRequest(this.GetModelStateError("TenantId", AccountServer.Properties.Resources.User_is_already_assigned_to_a_tenant));
      }

      // Same group rule as on create, but it also applies when only AdminBackupGroupId is sent. A
      // caller with no group of their own passes only for groups listed for them, and no exception
      // is thrown here.
      if (callContext != null && (callContext.GroupAdmin || callContext.StorageAdmin) && (accessUserEdit.Admin == true || accessUserEdit.AdminBackupGroupId != null))
      {
        if (!accessUserEdit.AdminBackupGroupId.HasValue)
        {
          return this.BadRequest(this.GetModelStateError("AdminBackupGroupId", Properties.Resources.AdminBackupGroupId_is_a_required_field));
        }

        if (accessUserEdit.AdminBackupGroupId.Value != callContext.AdminBackupGroup
            && !(await this.context.BackupGroupByAdminUser.AnyAsync(
                   aubg => aubg.AccessUser == callContext.UserName && aubg.Id == accessUserEdit.AdminBackupGroupId.Value)))
        {
          return this.BadRequest(this.GetModelStateError("AdminBackupGroupId", Properties.Resources.AdminBackupGroupId_is_not_valid));
        }
      }
      else if (accessUserEdit.AdminBackupGroupId != null)
      {
        var groupExists = await this.context.BackupGroup.AnyAsync(
                   g => g.Id == accessUserEdit.AdminBackupGroupId.Value);
        if (!groupExists)
        {
          return this.BadRequest(this.GetModelStateError("AdminBackupGroupId", Properties.Resources.AdminBackupGroupId_is_not_valid));
        }
      }

      // The storage-admin rules check the request values, not the stored ones. Example: a stored
      // admin being made storage admin must still send Admin true, a group and an email address.
      if (accessUserEdit.StorageAdmin == true)
      {
        if (callContext != null && !callContext.Admin && !callContext.StorageAdmin)
        {
          if (callContext.GroupAdmin)
          {
            return this.BadRequest(this.GetModelStateError(
              "StorageAdmin",
              Properties.Resources.A_collection_group_admin_may_not_create_a_storage_admin_user));
          }

          return this.BadRequest(this.GetModelStateError(
            "StorageAdmin",
            Properties.Resources.Admin_or_storage_admin_privileges_are_required_to_create_a_storage_admin_user));
        }

        if (!accessUserEdit.AdminBackupGroupId.HasValue)
        {
          return this.BadRequest(this.GetModelStateError(
            "AdminBackupGroupId",
            Properties.Resources.Storage_admin_requires_a_valid_AdminBackupGroupId));
        }

        if (accessUserEdit.Admin != true)
        {
          return this.BadRequest(
            this.GetModelStateError("Admin", Properties.Resources.The_user_must_be_an_admin_to_be_set_as_storage_admin));
        }

        if (accessUserEdit.ReadOnly == true)
        {
          return this.BadRequest(this.GetModelStateError(
            "ReadOnly",
            Properties.Resources.Storage_admin_cannot_have_the_read_only_attribute));
        }

        if (accessUserEdit.EmailAddress.IsNullOrEmpty())
        {
          return this.BadRequest(this.GetModelStateError(
            "EmailAddress",
            Properties.Resources.Storage_admin_requires_an_email_address));
        }
      }

      // Holds a tenant already loaded by UpdateEmailAddress, so the password check can reuse it;
      // the tuple item bound to error is that tenant.
      Tenants tenant = null;
      if (!accessUserEdit.EmailAddress.IsNullOrEmpty())
      {
        if (!accessUserEdit.EmailAddress.IsValidEmail())
        {
          return this.BadRequest(this.GetModelStateError("EmailAddress", Properties.Resources.The_email_address_is_not_valid));
        }

        // When valid, UpdateEmailAddress has already set the new address on dbUser and queued its
        // audit row.
        var (valid, error, state) = await this.UpdateEmailAddress(accessUserEdit.EmailAddress, dbUser);
        if (!valid)
        {
          return this.BadRequest(state);
        }

        tenant = error;
      }

      // A caller with a custom role cannot change a role. Because an omitted AccessRoleId is null,
      // a request without it for a user with a stored role fails here. Example: stored 4, request
      // null gives 400.
      if (callContext != null && callContext.RoleId.HasValue && dbUser.AccessRoleId != accessUserEdit.AccessRoleId)
      {
        return this.BadRequest(this.GetModelStateError(
          "AccessRoleId",
          AccountServer.Properties.Resources.User_with_a_custom_role_may_not_change_another_user_s_role));
      }

      if (accessUserEdit.FullName != null && accessUserEdit.FullName != dbUser.FullName)
      {
        this.Audit(id, "Full Name", dbUser.FullName, accessUserEdit.FullName);
        dbUser.FullName = accessUserEdit.FullName;
      }

      // No null check here: a differing request value is always written and audited.
      if (accessUserEdit.MarketingOptIn != dbUser.MarketingOptIn)
      {
        this.Audit(id, "MarketingOptIn", dbUser.MarketingOptIn.ToString(), accessUserEdit.MarketingOptIn.ToString());
        dbUser.MarketingOptIn = accessUserEdit.MarketingOptIn;
      }

      if (accessUserEdit.ResellerId != null && accessUserEdit.ResellerId != dbUser.ResellerId)
      {
        this.Audit(id, "Reseller Id", dbUser.ResellerId.ToInvariantString(), accessUserEdit.ResellerId.ToInvariantString());
        dbUser.ResellerId = accessUserEdit.ResellerId;
      }

      if (accessUserEdit.PhoneNumber != null && accessUserEdit.PhoneNumber != dbUser.PhoneNumber)
      {
        this.Audit(id, "Phone Number", dbUser.PhoneNumber, accessUserEdit.PhoneNumber);
        dbUser.PhoneNumber = accessUserEdit.PhoneNumber;
      }

      if (accessUserEdit.ExternalRef != null && accessUserEdit.ExternalRef != dbUser.ExternalRef)
      {
        this.Audit(id, "ExternalRef", dbUser.ExternalRef, accessUserEdit.ExternalRef);
        dbUser.ExternalRef = accessUserEdit.ExternalRef;
      }

      if (accessUserEdit.Description != null && accessUserEdit.Description != dbUser.Description)
      {
        this.Audit(id, "Description", dbUser.Description, accessUserEdit.Description);
        dbUser.Description = accessUserEdit.Description;
      }

      // Password changes are refused for a tenant user with a ProviderId whose tenant has IMS
      // enabled; the tenant is loaded only when the email step has not already loaded it.
      if (accessUserEdit.Password != null)
      {
        if (dbUser.TenantId != null && !string.IsNullOrWhiteSpace(dbUser.ProviderId))
        {
          if (tenant == null)
          {
            tenant =
              this.context.Tenants.FirstOrDefault(a => a.Id == dbUser.TenantId);
            if (tenant == null)
            {
              return this.BadRequest(this.GetModelStateError("TenantId", AccountServer.Properties.Resources.TenantId_is_not_valid));
            }
          }

          if (tenant.ImsEnabled)
          {
            return this.BadRequest(this.GetModelStateError(
              "Password",
              AccountServer.Properties.Resources.Tenant_user_password_can_only_be_set_through_the_ims));
          }
        }

        // An empty password fails this length check; passwords of 8 or more characters still have
        // to pass the complexity rules.
        if (accessUserEdit.Password.Length < 8)
        {
          return this.BadRequest(
            this.GetModelStateError("Password", AccountServer.Properties.Resources.The_password_field_must_have_a_minimum_length_of_8));
        }

        if (!this.accessManager.CheckPasswordComplexity(accessUserEdit.Password))
        {
          return this.BadRequest(this.GetModelStateError("Password", AccountServer.Properties.Resources.Password_complexity_rules_are_not_met));
        }

        this.Audit(id, "Password changed");
        dbUser.PasswordHash = accessUserEdit.Password.ToMD5Hash().ToBase64();
      }

      // Removing Admin without sending a group also clears the stored group, and that clearing is
      // not audited. Example: stored Admin true with group 5, request Admin false and no group
      // leaves the group null.
      if (accessUserEdit.Admin.HasValue && accessUserEdit.Admin != dbUser.Admin)
      {
        if (dbUser.Admin && accessUserEdit.Admin != true && accessUserEdit.AdminBackupGroupId == null)
        {
          dbUser.AdminBackupGroupId = null;
        }

        this.Audit(id, "Admin", dbUser.Admin.ToString(), accessUserEdit.Admin.ToString());
        dbUser.Admin = accessUserEdit.Admin.Value;
      }

      if (accessUserEdit.Disabled.HasValue && accessUserEdit.Disabled != dbUser.Disabled)
      {
        this.Audit(id, "Disabled", dbUser.Disabled.ToString(), accessUserEdit.Disabled.ToString());
        dbUser.Disabled = accessUserEdit.Disabled.Value;
      }

      if (accessUserEdit.AdminBackupGroupId.HasValue)
      {
        // The default group is the first group with GroupType 0; First throws if none exists.
        // Choosing it stores null instead of its id. Example: default 1, request 1, stored 5 gives
        // the audit "5" to "" and a null group.
        var defaultBackupGroupId = this.context.BackupGroup.Where(g => g.GroupType == 0).Select(g => g.Id).First();
        if (accessUserEdit.AdminBackupGroupId.Value == defaultBackupGroupId)
        {
          if (dbUser.AdminBackupGroupId != null)
          {
            this.Audit(id, "AdminBackupGroupId", dbUser.AdminBackupGroupId.ToString(), string.Empty);
            dbUser.AdminBackupGroupId = null;
          }
        }
        else if (dbUser.AdminBackupGroupId != accessUserEdit.AdminBackupGroupId)
        {
          // Null group ids are audited as empty strings.
          var oldBackupGroupId = string.Empty;
          var newBackupGroupId = string.Empty;

          if (dbUser.AdminBackupGroupId != null)
          {
            oldBackupGroupId = dbUser.AdminBackupGroupId.ToString();
          }

          if (accessUserEdit.AdminBackupGroupId != null)
          {
            newBackupGroupId = accessUserEdit.AdminBackupGroupId.ToString();
          }

          this.Audit(id, "AdminBackupGroupId", oldBackupGroupId, newBackupGroupId);
          dbUser.AdminBackupGroupId = accessUserEdit.AdminBackupGroupId;
        }
      }

      if (accessUserEdit.ReadOnly.HasValue && accessUserEdit.ReadOnly != dbUser.ReadOnly)
      {
        this.Audit(id, "ReadOnly", dbUser.ReadOnly.ToString(), accessUserEdit.ReadOnly.ToString());
        dbUser.ReadOnly = accessUserEdit.ReadOnly.Value;
      }

      if (accessUserEdit.StorageAdmin.HasValue && accessUserEdit.StorageAdmin != dbUser.StorageAdmin)
      {
        this.Audit(id, "StorageAdmin", dbUser.StorageAdmin.ToString(), accessUserEdit.StorageAdmin.ToString());
        dbUser.StorageAdmin = accessUserEdit.StorageAdmin.Value;
      }

      // Applied whenever the values differ, so an omitted AccessRoleId clears the stored role for
      // callers without a custom role.
      if (dbUser.AccessRoleId != accessUserEdit.AccessRoleId)
      {
        var oldAccessRoleGroupId = string.Empty;
        var newAccessRoleId = string.Empty;

        if (dbUser.AccessRoleId != null)
        {
          oldAccessRoleGroupId = dbUser.AccessRoleId.ToString();
        }

        if (accessUserEdit.AccessRoleId != null)
        {
          newAccessRoleId = accessUserEdit.AccessRoleId.ToString();
        }

        this.Audit(id, "AccessRoleId", oldAccessRoleGroupId, newAccessRoleId);
        dbUser.AccessRoleId = accessUserEdit.AccessRoleId;
      }

      // Same admin-without-group rule as on create. An empty string differs from a stored URL, so
      // an admin can clear the URL with it.
      if (accessUserEdit.AdditionalUserInfoUrl != null && dbUser.AdditionalUserInfoUrl != accessUserEdit.AdditionalUserInfoUrl)
      {
        if (callContext == null || !callContext.Admin || callContext.AdminBackupGroup != null)
        {
          return this.BadRequest(this.GetModelStateError("AdditionalUserInfoUrl", Properties.Resources.Admin_required_to_set_AdditionalUserInfo));
        }

        this.Audit(id, "AdditionalUserInfoUrl", dbUser.AdditionalUserInfoUrl, accessUserEdit.AdditionalUserInfoUrl);
        dbUser.AdditionalUserInfoUrl = accessUserEdit.AdditionalUserInfoUrl;
      }

      // The modification stamp is updated even when no field changed.
      dbUser.ModifiedOn = DateTime.UtcNow;
      dbUser.ModifiedBy = Thread.CurrentPrincipal.Identity.Name;
      // Saving and tenant migration share one transaction. MigrateUser runs for every tenant user,
      // not just one newly assigned, and an exception before Commit leaves the transaction
      // uncommitted, so disposing it rolls the save back.
      using (var transaction = this.context.Database.BeginTransaction())
      {
        await this.context.SaveChangesAsync();

        if (dbUser.TenantId != null)
        {
          await this.tenantUserHelper.MigrateUser(dbUser.TenantId.Value, dbUser.EmailAddress, dbUser.ProviderId, callContext.RemoteAddress, oldTenantId);
        }

        transaction.Commit();
      }

      this.Logger.Info("AccessUser {0} has been updated".FormatWith(dbUser.Name));
      // Returns 204 with no body.
      return this.StatusCode(HttpStatusCode.NoContent);
    }

    /// <summary>
    /// Returns whether the change is allowed, the tenant it loaded (if any) and an error state. An
    /// unchanged address is a no-op and writes no audit row. Users without a tenant get the new
    /// address directly; tenant users must have no ProviderId and must pass the tenant constraints.
    /// </summary>
    private async Task<(bool, Tenants, ModelStateDictionary)> UpdateEmailAddress(string emailAddress, AccessUsers dbUser)
    {
      if (emailAddress == dbUser.EmailAddress)
      {
        return (true, null, null);
      }

      Tenants tenant = null;

      if (dbUser.TenantId.HasValue)
      {
        if (!Formatting.IsNullOrEmpty(dbUser.ProviderId))
        {
          return (false, null,
                             this.GetModelStateError("EmailAddress", Properties.Resources.The_email_address_of_a_tenant_user_with_a_set_provider_id_cannot_be_changed));
        }

        tenant = await this.context.Tenants.FirstOrDefaultAsync(a => a.Id == dbUser.TenantId.Value);
        if (tenant == null)
        {
          return (false, null, this.GetModelStateError("TenantId", AccountServer.Properties.Resources.TenantId_is_not_valid));
        }

        var (availability, errorModelState) = await this.CheckTenantUserConstraints(dbUser.TenantId.Value, emailAddress, tenant.Name);
        if (!availability)
        {
          return (false, tenant, errorModelState);
        }
      }

      this.Audit(dbUser.Id, "Email Address", dbUser.EmailAddress, emailAddress);
      dbUser.EmailAddress = emailAddress;

      return (true, tenant, null);
    }

    /// <summary>
    /// The email check runs first, so when both constraints fail the client sees the tenant email
    /// error. Both checks ignore deleted users, unlike the name check in PostUser. Example: an
    /// address already used by a live user in tenant 3 fails, even when the derived name is free.
    /// </summary>
    private async Task<(bool, ModelStateDictionary)> CheckTenantUserConstraints(int tenantId, string emailAddress, string tenantName)
    {
      var exists = await this.context.AccessUser
                             .AnyAsync(u => !u.Deleted && u.TenantId == tenantId && u.EmailAddress == emailAddress);
      if (exists)
      {
        return (false,
                           this.GetModelStateError("TenantId", Properties.Resources.A_user_with_the_same_email_address_is_already_assigned_to_this_tenant));
      }

      // The derived name must not be the Name of any non-deleted user in any tenant.
      var tenantAccessUsername = TenantUserHelper.FormatTenantAccessUserName(emailAddress, tenantName);
      var nameExists = await this.context.AccessUser.AnyAsync(u => !u.Deleted && u.Name == tenantAccessUsername);
      if (nameExists)
      {
        return (false,
                           this.GetModelStateError("Name", Properties.Resources.An_accessuser_already_exists_with_this_name));
      }

      return (true, null);
    }

    /// <summary>
    /// The lookup is scoped, so only visible users can be deleted. The removal itself is passed to
    /// the access manager with the caller's context and the user name; Audit only adds a row to
    /// this controller's context.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteUser(int id)
    {
      var dbUser = await this.Users.Where(u => u.Deleted == false && u.Id == id).SingleOrDefaultAsync();
      if (dbUser == null)
      {
        return this.NotFound();
      }

      this.accessManager.RemoveUserAccess(this.GetCallContext(), dbUser.Name);
      this.Audit(dbUser.Id, "Deleted");

      return this.Ok();
    }

    // Get children of entry e.g. brands of user
    [HttpGet("{id}/{children}")]
    [ProducesResponseType(typeof(List<dtoChildren>), 200)]
    public IQueryable<dtoChildren> GetUserChildren(int id, string children)
    {
      // Checks through the scoped Users query that the user exists and is visible before its links
      // are returned; otherwise the response is 404.
      var user = this.Users.Where(u => u.Id == id).Select(u => (int?)u.Id).SingleOrDefault();
      if (!user.HasValue)
      {
        throw new HttpResponseException(HttpStatusCode.NotFound);
      }

      if (children == "brands")
      {
        // Only "brands" is supported. Each link becomes a child whose Id and Name are both the
        // BrandId; any other value is logged and answered with 400.
        return this.context.AccessUserBrand.Where(b => b.AccessUserId == id).Select(b => new dtoChildren { Id = b.BrandId, Name = b.BrandId });
      }

      this.Logger.Error("Unsupported children path parameter '" + children + "' in UsersController.GetUserChildren");
      throw new HttpResponseException(HttpStatusCode.BadRequest);
    }

    /// <summary>
    /// Links a brand to a visible user. The brand key must exist in ASGlobals.Brands, a second link
    /// for the same pair gives 409, and success returns 201 pointing at GetUser.
    /// </summary>
    [HttpPost("{id}/{children}/{childId}")]
    public async Task<IActionResult> PostUserChildren(int id, string children, string childId)
    {
      var user = this.Users.SingleOrDefault(u => u.Id == id);
      if (user == null)
      {
        return this.NotFound();
      }

      if (children == "brands")
      {
        if (!ASGlobals.Brands.ContainsKey(childId))
        {
          return this.BadRequest();
        }

        var link = this.context.AccessUserBrand.SingleOrDefault(ub => ub.AccessUserId == id && ub.BrandId == childId);
        if (link != null)
        {
          return this.Conflict(); // already linked
        }

        link = new AccessUserBrands { AccessUserId = id, BrandId = childId };
        this.context.AccessUserBrand.Add(link);
        await this.context.SaveChangesAsync();

        this.Logger.Info("Brand '" + childId + "' added to AccessUser '" + user.Name + "'");
        return new CreatedAtActionResult("GetUser", "Users", new { id = id }, link);
      }

      this.Logger.Error("Unsupported children path parameter '" + children + "' in UsersController.PostUserChildren");
      return this.BadRequest();
    }

    /// <summary>
    /// Removes one brand link from a visible user: a missing link gives 404, and any children value
    /// other than "brands" gives 400.
    /// </summary>
    [HttpDelete("{id}/{children}/{childId}")]
    public async Task<IActionResult> DeleteUserChildren(int id, string children, string childId)
    {
      var user = this.Users.SingleOrDefault(u => u.Id == id);
      if (user == null)
      {
        return this.NotFound();
      }

      if (children == "brands")
      {
        var link = this.context.AccessUserBrand.SingleOrDefault(ub => ub.AccessUserId == id && ub.BrandId == childId);
        if (link == null)
        {
          return this.NotFound(); // not linked
        }

        this.context.AccessUserBrand.Remove(link);
        await this.context.SaveChangesAsync();

        this.Logger.Info("Brand '" + childId + "' removed from AccessUser '" + user.Name + "'");
      }
      else
      {
        this.Logger.Error("Unsupported children path parameter '" + children + "' in UsersController.DeleteUserChildren");
        return this.BadRequest();
      }

      return this.Ok();
    }

    /// <summary>
    /// Builds one audit row but does not save it; callers must call SaveChangesAsync afterwards.
    /// The IP comes from the MS_HttpContext request property when present, otherwise from the call
    /// context. The username comes from the thread principal, falling back to the call context's
    /// name.
    /// </summary>
    private void Audit(int accessUserId, string action, string oldValue = null, string newValue = null, DateTime? timestamp = null)
    {
      var ipv4Address = default(string);
      if (this.Request != null && this.Request.Properties.ContainsKey("MS_HttpContext"))
      {
        ipv4Address = ((Microsoft.AspNetCore.Http.HttpContext)this.Request.Properties["MS_HttpContext"]).Connection.RemoteIpAddress?.ToString();
      }

      var callContext = this.GetCallContext();
      ipv4Address = ipv4Address ?? callContext.RemoteAddress;
      var username = Thread.CurrentPrincipal.Identity.Name ?? callContext.UserName;

      // A null timestamp is passed through unchanged to the audit row constructor.
      this.context.AuditAccessUser.Add(new AuditAccessUsers(accessUserId, action, username, ipv4Address, oldValue, newValue, timestamp));
    }
  }
}
