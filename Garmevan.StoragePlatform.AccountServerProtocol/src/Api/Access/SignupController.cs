using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using static Garmevan.StoragePlatform.AccountServerProtocol.Auth.Requests;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.AccountServerProtocol.Signup;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using CallContext = Garmevan.StoragePlatform.Common.CallContext;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Web.Http;
using System.Security;
using System.Threading.Tasks;


namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Access
{
    /// <summary>
    /// A public API controller that handles the creation of a new tenant, with an admin user for that tenant. The details of
    /// the creation and user are provided in a JSON Web Token that must have been signed during the OTP verification
    /// stage of the signup process.
    /// </summary>
    [Route("api/access/[controller]")]
    public class SignupController : ASBaseDbApiController
    {
        /// <summary>
        /// The name that is used in audit records, for actions performed by this user.
        /// </summary>
        public static string AuditName = "Signup";



        #region Constructor

        /// <summary>
        /// Create a new instance of this class.
        /// </summary>
        /// <param name="dbAccess">The object that provides database access.</param>
        /// <param name="signupHelper">The signup helper object to use.</param>
        /// <param name="otpManager">The OTP manager implementation to use.</param>
        public SignupController(
            IDbAccess dbAccess,
            ISignupHelper signupHelper,
            IOtpManager otpManager)
            : base(dbAccess)
        {
            SignupHelper = signupHelper;
            OtpManager = otpManager;
        }

        #endregion

        #region Properties

        private ISignupHelper SignupHelper { get; }

        private IOtpManager OtpManager { get; }

        #endregion

        #region POST - Create new tenant

        /// <summary>
        /// Creates a new tenant, with an admin user for that tenant. The supplied JSON Web Token (JWT) determines the tenant
        /// to create and must contain the <see cref="SignupPayloadProperties"/>. The JWT will have been signed with an audit
        /// token during the OTP verification step. The server will verify the JWT using the public key that pairs with the
        /// private key that signed to JWT.
        /// </summary>
        /// <param name="tenantDetails">The tenant details and admin user for the new tenant. This can be considered
        /// redundant, as the JWT supplied will already contain these details, but the client will be forced to broadcast these
        /// separately as ASP.NET core WebAPI core will only populate bound properties.</param>
        /// <param name="token">The token that contains the encoded payload, which has the properties that specify how the
        /// tenant should sign up. If invalid, the request is invalid and would have been tampered with.</param>
        [ProducesResponseType(typeof(dtoTenantSignup), StatusCodes.Status201Created)]
        [HttpPost]
        public async Task<IActionResult> Post(
            [FromBody] dtoTenantSignup tenantDetails,
            [FromUri] string token)
        {
            // The request must contain the tenant details.
            if (tenantDetails == null)
            {
                return this.BadRequest(Resources.POST_body_is_required);
            }

            // Check if the model matches the model specification.
            if (!ModelState.IsValid)
            {
                return this.BadRequest(ModelState);
            }

            // Make sure that the token was passed in the query string.
            if (token.IsNullOrWhiteSpace())
            {
                return this.BadRequest(Resources.The_token_parameter_is_required);
            }

            // Retrieve the transaction ID that was sent with this request, from the headers.
            string transactionId = OtpRequestUtils.ExtractRequestTransactionIdFromHeaders(Request);
            if (transactionId.IsNullOrEmpty())
            {
                return this.BadRequest(Resources.Transaction_ID_is_required);
            }

            // Create a delay task that will ensure that this method will not complete within a time that is too quick. This is
            // to prevent users from disclosing which email addresses have already been verified for signing up. Access this via
            // the OtpServer because in a cluster, the values of the setting may differ from server to server, but we want the
            // value that is configured in the request side of the cluster.
            System.Threading.Tasks.Task randomDelayTask = OtpManager.WaitForRandomDurationAsync();

            string emailAddress = null;

            try
            {
                // Look up the OTP from the transaction ID provided by the client. It should have been validated earlier in the
                // process, so if it is now invalid, it is not a verified transaction any longer.
                SignupHelper.Telemetry.TransactionId = transactionId;
                SignupHelper.Telemetry.SignupRequested(tenantDetails);

                OtpInfo otpInfo = OtpManager.GetVerifiedOtpInfo(transactionId, OtpPurpose.Signup);
                if (otpInfo == null || otpInfo.OtpPurpose != OtpPurpose.Signup)
                {
                    string exceptionMessage = Resources.The_signup_request_that_was_made_contained_an_invalid__used_or_expired_OTP_transaction_ID;
                    Logger.Warn(exceptionMessage);
                    SignupHelper.Telemetry.SignupFailed(exceptionMessage);
                    return this.BadRequest(Resources.Transaction_ID_is_not_valid);
                }

                if (otpInfo.DeliveryContactType != DeliveryContactType.Email)
                {
                    string exceptionMessage = Resources.DeliveryContactType_x_unsupported.FormatWith(otpInfo.DeliveryContactType);
                    Logger.Error(exceptionMessage);
                    SignupHelper.Telemetry.SignupFailed(exceptionMessage);
                    return this.InternalServerError();
                }

                if (otpInfo.DeliveryContact.IsNullOrEmpty())
                {
                    string exceptionMessage = Resources.Email_address_not_provided_in_the_saved_OTP_information;
                    Logger.Error(exceptionMessage);
                    SignupHelper.Telemetry.SignupFailed(exceptionMessage);
                    return this.InternalServerError();
                }

                emailAddress = otpInfo.DeliveryContact;
                SignupHelper.Telemetry.SignupOtpValid(emailAddress);

                // Get the JWT and verify the token that was passed through on the query string.
                if (!SignupHelper.TryGetPayloadValues(token, out SignupPayloadProperties tokenPayload))
                {
                    string exceptionMessage = Resources.Token_payload_did_not_contain_the_required_properties;
                    Logger.Error(exceptionMessage); // The JWT could have been tampered with.
                    SignupHelper.Telemetry.SignupFailed(exceptionMessage, emailAddress);
                    return this.BadRequest(exceptionMessage);
                }

                // Add the call context argument.
                CallContext callContext = GetCallContext();
                if (callContext == null)
                {
                    throw new ArgumentNullException(nameof(callContext));
                }

                // Clean and validate the name of the new tenant.
                string tenantName = tenantDetails.Tenant.Name;
                if (!SignupHelper.IsTenantNameValid(tenantName, out string tenantNameFailureMessage))
                {
                    Logger.Info(Resources.The_name_used_for_signup_was_invalid_.FormatWith(tenantNameFailureMessage));
                    SignupHelper.Telemetry.SignupFailed(tenantNameFailureMessage, emailAddress);
                    return this.BadRequest(tenantNameFailureMessage);
                }

                IActionResult result = await ProcessSignupAsync(tokenPayload, tenantDetails, otpInfo.DeliveryContact, callContext);

                // If the tenant was created, consume the OTP and go ahead.
                if (result is CreatedResult)
                {
                    OtpManager.ConsumeVerifiedOtp(transactionId, OtpPurpose.Signup);
                    SignupHelper.Telemetry.SignupSuccessful(emailAddress, tenantDetails);

                    // Now send the welcome email here...
                    if (SendWelcomeEmail(otpInfo.DeliveryContact, tenantDetails.User.FullName, tenantDetails.Tenant.BaseUrl) is false)
                    {
                        SignupHelper.Telemetry.WelcomeEmailFailedToSend(emailAddress);
                    }
                }

                return result;
            }
            catch (SecurityTokenInvalidSignatureException ex)
            {
                string exceptionMessage = Resources.JSONWebToken_validation_failed_ + ex.Message;
                Logger.Warn(ex, exceptionMessage);
                SignupHelper.Telemetry.SignupFailed(exceptionMessage, emailAddress);
                return this.BadRequest(Resources.The_token_could_not_be_validated);
            }
            catch (Exception ex)
            {
                string exceptionMessage = Resources.Signup_failed_ + ex.Message;
                Logger.Error(ex, exceptionMessage); // Log the full stack trace.
                SignupHelper.Telemetry.SignupFailed(exceptionMessage, emailAddress);
                return this.InternalServerError();
            }
            finally
            {
                // Wait for the task to finish before we exit.
                await randomDelayTask;
            }
        }



        private bool SendWelcomeEmail(string emailAddress, string fullName, string baseUrl)
        {
            try
            {
                // Use the 'spc' application if the 'api/v2' one is not aware of itself.
                Uri webPortalBaseUri = new Uri(Request.RequestUri, "/spc");

                // Send the email off.
                Dictionary<string, string> emailArguments = Signup.SignupHelper.CreateWelcomeEmailParameters(
                    emailAddress,       // E-mail address to send to.
                    fullName,           // Full name for the template.
                    baseUrl,            // Base URL for the email's call to action target.
                    webPortalBaseUri.Host, // Domain name.
                    webPortalBaseUri.AbsoluteUri);    // The absolute URI for the portal.

                SignupHelper.SendWelcomeEmail(emailArguments);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not send the welcome email to {0}", emailAddress);
                return false;
            }
        }



        private async Task<IActionResult> ProcessSignupAsync(
            SignupPayloadProperties signupProperties,
            dtoTenantSignup tenantDetails,
            string emailAddress,
            ICallContext callContext)
        {
            // Check that the parent tenant is valid and active.
            Tenants parentTenant = await DbAccess.Tenants
                .SingleOrDefaultAsync(signupProperties.ParentTenantId);

            // A valid tenant is required.
            if (parentTenant is null)
            {
                string exceptionMessage = Resources.The_parent_tenant_is_no_longer_valid_for_signup;
                Logger.Error(exceptionMessage);
                SignupHelper.Telemetry.SignupFailed(exceptionMessage, emailAddress);
                return this.BadRequest(exceptionMessage);
            }

            // Ensure that the target collection for the admin user has a licence to spare and is unlimited in size.
            BackupGroups collection = await DbAccess.BackupGroup
                .SingleOrDefaultAsync(signupProperties.ParentCollectionId);

            // Need a valid group to possibly copy the licence and feature properties from.
            if (collection is null || collection.Deleted || collection.GroupType != (byte)GroupType.Collection)
            {
                string exceptionMessage = Resources.The_parent_collection_is_no_longer_valid_for_signup;
                Logger.Error(exceptionMessage);
                SignupHelper.Telemetry.SignupFailed(exceptionMessage, emailAddress);
                return this.BadRequest(exceptionMessage);
            }

            // The collection cannot have special settings for maximum size.
            if (collection.MaxSize > 0)
            {
                string exceptionMessage = Resources.The_parent_collection_is_limited_and_no_longer_valid_for_signup;
                Logger.Error(exceptionMessage);
                SignupHelper.Telemetry.SignupFailed(exceptionMessage, emailAddress);
                return this.BadRequest(exceptionMessage);
            }

            // The collection needs to have enough licences to spare plus there must be no limited licences defined.
            bool hasUnlimitedLicences = await DbAccess.BackupGroup
                .DoesCollectionHaveUnlimitedLicencesForSignup(signupProperties.ParentCollectionId);

            if (!hasUnlimitedLicences)
            {
                string exceptionMessage = Resources.The_parent_collection_has_limited_licences_and_is_no_longer_valid_for_signup;
                Logger.Error(exceptionMessage);
                SignupHelper.Telemetry.SignupFailed(exceptionMessage, emailAddress);
                return this.BadRequest(exceptionMessage);
            }

            string auditRemoteAddress = callContext.RemoteAddress;

            using (ICustomDbContextTransaction transaction = DbAccess.BeginTransaction())
            {
                DateTime timestamp = DateTime.UtcNow;

                // Now create the new tenant as a child of the parent, with a base URL.
                Tenants tenant = await DbAccess.Tenants
                    .CreateAsync(
                        parentTenant.Id,            // The parent tenant.
                        tenantDetails.Tenant.Name,  // Name.
                        tenantDetails.Tenant.BaseUrl, // Base URL.
                        null,   // Description.
                        false,  // Prepaid.
                        null,   // Plan name.
                        null,   // Licence code.
                        null,   // Proxy code.
                        null);  // User storage statistics API URI.

                // Create the default backup collection with the same base features as the tenants default collection.
                BackupGroups group = await DbAccess.BackupGroup
                    .CreateCollectionNewFromParentAsync(
                        tenantDetails.Tenant.Name,  // This is how the collection will be named too.
                        collection);    // Provide the parent collection to base the new collection on.

                // Create the default admin user for the new back up collection.
                AccessUsers user = await CreateCollectionAdminUserAsync(
                    tenantDetails.User, // Provide the user details from the payload.
                    emailAddress,       // E-mail address used as the basis for the login name.
                    group.Id,           // New group Id.
                    tenant,             // Keep the admin user within their own tenant.
                    timestamp);         // Use the same timestamp as the group and tenant for auditing.

                // Copy the licences and settings from the parent collection to the just created one.
                await DbAccess.BackupGroup
                    .CopyFeaturesAndLicencesFromParentAsync(group.Id);

                // Create an audit records for the new back up collection for each property that is not automatically assigned.
                DbAccess.BackupGroup.Audit(new AuditBackupGroups(group.Id, "Created", AuditName, auditRemoteAddress, null, null, timestamp));
                DbAccess.BackupGroup.Audit(new AuditBackupGroups(group.Id, nameof(group.ParentId), AuditName, auditRemoteAddress, null, group.ParentId, timestamp));
                DbAccess.BackupGroup.Audit(new AuditBackupGroups(group.Id, nameof(group.Name), AuditName, auditRemoteAddress, null, group.Name, timestamp));

                // Create an audit records for the new tenant for each property that is not automatically assigned.
                DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, "Created", AuditName, auditRemoteAddress, null, null, timestamp));
                DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(tenant.ParentId), AuditName, auditRemoteAddress, null, tenant.ParentId, timestamp));
                DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(tenant.Name), AuditName, auditRemoteAddress, null, tenant.Name, timestamp));
                DbAccess.AuditTenants.Add(new AuditTenants(tenant.Id, nameof(tenant.BaseUrl), AuditName, auditRemoteAddress, null, tenant.BaseUrl, timestamp));

                // Create an audit records for the new admin user for each property that is not automatically assigned.
                DbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, "Created", AuditName, auditRemoteAddress, null, null, timestamp));
                DbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, nameof(user.FullName), AuditName, auditRemoteAddress, null, user.FullName, timestamp));
                DbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, nameof(user.EmailAddress), AuditName, auditRemoteAddress, null, emailAddress, timestamp));
                DbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, nameof(user.PhoneNumber), AuditName, auditRemoteAddress, null, user.PhoneNumber, timestamp));
                DbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, nameof(user.TenantId), AuditName, auditRemoteAddress, null, user.TenantId, timestamp));
                DbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, nameof(user.AdminBackupGroupId), AuditName, auditRemoteAddress, null, user.AdminBackupGroupId, timestamp));
                DbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, nameof(user.MarketingOptIn), AuditName, auditRemoteAddress, null, user.MarketingOptIn, timestamp));

                await DbAccess.SaveChangesAsync();

                transaction.Commit();

                // Return a path to the newly created tenant -- AS manager will handle the creation fully.
                return Created(tenant.BaseUrl, tenantDetails.Tenant);
            }
        }



        private async Task<AccessUsers> CreateCollectionAdminUserAsync(
            dtoSignupUser userDetails,
            string emailAddress,
            int adminGroupId,
            Tenants tenant,
            DateTime timestamp)
        {
            AccessUsers user = new AccessUsers
            {
                // Login name is the username to login with. Tenant should be unique so it is used as the suffix.
                Name = TenantUserHelper.FormatTenantAccessUserName(emailAddress, tenant.Name),
                FullName = userDetails.FullName,
                Description = null,
                PasswordHash = userDetails.Password.ToMD5Hash().ToBase64(),
                Admin = true,
                AdminBackupGroupId = adminGroupId,
                CreatedOn = timestamp,
                ModifiedOn = timestamp,
                CreatedBy = AuditName,
                ModifiedBy = AuditName,
                Deleted = false,
                ReadOnly = false,
                EmailAddress = emailAddress,
                PhoneNumber = userDetails.PhoneNumber,
                StorageAdmin = false,
                AccessRoleId = null,
                TenantId = tenant.Id,
                TenantOwner = true,
                ProviderId = null,
                ClassicUsername = null,
                ResellerId = null,
                MarketingOptIn = userDetails.MarketingOptIn,
                UserGuid = Guid.NewGuid()
            };

            DbAccess.AccessUser.Add(user);
            await DbAccess.SaveChangesAsync();

            return user;
        }

        #endregion
    }
}
