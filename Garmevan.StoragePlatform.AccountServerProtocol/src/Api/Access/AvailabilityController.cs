/*
 * Answers whether a new tenant name and base URL are still free for signup, replying 200 with true
 * or false, or with an error status. The GET action first rejects blank query values and a missing
 * header transaction ID. It then starts a random delay that the finally block awaits. Inside the
 * try it checks, in order: a verified signup OTP for the transaction, the parent IDs carried in
 * the token payload, the name's format, that the parent collection and tenant still resolve, and
 * then name and URL clashes. Each outcome is reported through the SignupHelper telemetry, whose
 * transaction ID is set before any event is recorded.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using static Garmevan.StoragePlatform.AccountServerProtocol.Auth.Requests;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.AccountServerProtocol.Signup;
using Microsoft.IdentityModel.Tokens;
using Renvinex.Utilities.Strings;
using HttpException = Renvinex.Utilities.Exceptions.HttpException;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Access
{
    /// <summary>
    /// The [controller] token resolves this route to api/access/availability.
    /// </summary>
    [Route("api/access/[controller]")]
    public class AvailabilityController : ASBaseDbApiController
    {
        public AvailabilityController(IDbAccess dbAccess, ISignupHelper signupHelper, IOtpManager otpManager) : base(dbAccess)
        {
            this.SignupHelper = signupHelper;
            this.OtpManager = otpManager;
        }

        /// <summary>
        /// Supplies name validation, token payload parsing and the telemetry object this controller
        /// writes its transaction ID into.
        /// </summary>
        private ISignupHelper SignupHelper { get; }

        /// <summary>
        /// Provides verified OTP lookups by transaction ID and the random wait that is awaited
        /// before every reply from the try block.
        /// </summary>
        private IOtpManager OtpManager { get; }

        [HttpGet]
        public async Task<IActionResult> Get(string name, string baseUrl, string token)
        {
            // These three checks run before any OTP or telemetry work, so blank input returns 400
            // immediately and without the random delay.
            if (name.IsNullOrWhiteSpace())
            {
                return this.BadRequest(Resources.The_name_parameter_is_required);
            }
            if (baseUrl.IsNullOrWhiteSpace())
            {
                return this.BadRequest(Resources.The_baseUrl_parameter_is_required);
            }
            if (token.IsNullOrWhiteSpace())
            {
                return this.BadRequest(Resources.The_token_parameter_is_required);
            }

            // The transaction ID comes from a request header, not the query string; it links this
            // check to an earlier OTP verification.
            var transactionId = OtpRequestUtils.ExtractRequestTransactionIdFromHeaders(this.Request);
            if (transactionId.IsNullOrEmpty())
            {
                return this.BadRequest(Resources.Transaction_ID_is_required);
            }

            // Started without awaiting so the delay runs alongside the checks; because the finally
            // block awaits it, a quick rejection still takes at least as long as the delay.
            var randomDelayTask = this.OtpManager.WaitForRandomDurationAsync();

            // Declared outside the try so the general catch can still report parent IDs; it stays
            // null if the failure happened before the payload was read.
            SignupPayloadProperties payloadProperties = null;
            try
            {
                // The telemetry object is reached through SignupHelper, so its transaction ID must
                // be set before the first event for that event to carry it.
                this.SignupHelper.Telemetry.TransactionId = transactionId;
                this.SignupHelper.Telemetry.AvailabilityRequested(name, baseUrl);

                var otpInfo = this.OtpManager.GetVerifiedOtpInfo(transactionId, OtpPurpose.Signup);
                // The purpose is checked again on the returned info. A null result covers an
                // invalid, already used or expired transaction, and either case gives 400.
                if (otpInfo == null || otpInfo.OtpPurpose != OtpPurpose.Signup)
                {
                    var error = Resources.The_signup_request_that_was_made_contained_an_invalid__used_or_expired_OTP_transaction_ID;
                    this.Logger.Warn(error);
                    this.SignupHelper.Telemetry.AvailabilityFailed(error, name, baseUrl);
                    return this.BadRequest(Resources.Transaction_ID_is_not_valid);
                }

                // A token whose payload lacks the parent tenant and collection IDs is answered
                // with 500 rather than treated as bad input.
                if(!this.SignupHelper.TryGetPayloadValues(token, out payloadProperties))
                {
                    var message = Resources.Token_payload_did_not_contain_the_required_properties;
                    this.Logger.Error(message);
                    this.SignupHelper.Telemetry.AvailabilityFailed(message, name, baseUrl);
                    return this.InternalServerError();
                }


                // Checks the name's format only; the reason it returns through errorMessage
                // becomes the 400 body.
                var isValid = this.SignupHelper.IsTenantNameValid(name, out var errorMessage);
                if (!isValid)
                {
                    this.Logger.Info(Resources.The_name_used_in_the_availability_check_was_invalid_x.FormatWith(errorMessage));
                    SignupHelper.Telemetry.AvailabilityFailed(errorMessage, name, baseUrl, payloadProperties.ParentTenantId, payloadProperties.ParentCollectionId);
                    return this.BadRequest(errorMessage);
                }

                // An empty path means the parent collection named in the token no longer resolves,
                // so signup under it is refused with 400.
                var collection = await this.DbAccess.BackupGroup.GetCollectionPathAsync(payloadProperties.ParentCollectionId);
                if (collection.IsNullOrEmpty())
                {
                    var collectionErrorMessage = Resources.The_parent_collection_is_no_longer_valid_for_signup;
                    this.Logger.Warn(collectionErrorMessage);
                    this.SignupHelper.Telemetry.AvailabilityFailed(collectionErrorMessage, name, baseUrl, payloadProperties.ParentTenantId, payloadProperties.ParentCollectionId);
                    return this.BadRequest(collectionErrorMessage);
                }

                var tenant = await this.DbAccess.Tenants.GetTenantNameAsync(payloadProperties.ParentTenantId);
                if (tenant.IsNullOrEmpty())
                {
                    var tenantErrorMessage = Resources.The_parent_tenant_is_no_longer_valid_for_signup;
                    this.Logger.Warn(tenantErrorMessage);
                    this.SignupHelper.Telemetry.AvailabilityFailed(tenantErrorMessage, name, baseUrl, payloadProperties.ParentTenantId, payloadProperties.ParentCollectionId);
                    return this.BadRequest(tenantErrorMessage);
                }

                // From here on a clash is a normal answer, 200 with false, not an error. The
                // collection name is tested first, then the tenant name under the parent tenant,
                // then the base URL, which is looked up without any parent ID.
                var collectionExists = await this.DbAccess.BackupGroup.DoesGroupWithNameExistAsync(payloadProperties.ParentCollectionId, name);
                if (collectionExists)
                {
                    var message = string.Format(Resources.Collection_x_already_exists_in_collection_y, name, collection);
                    this.Logger.Warn(message);
                    this.SignupHelper.Telemetry.AvailabilityCheckFalse(message, name, baseUrl, payloadProperties.ParentTenantId, payloadProperties.ParentCollectionId);
                    return this.Ok(false);
                }

                var tenantWithNameExists = await this.DbAccess.Tenants.DoesTenantWithNameExistAsync(payloadProperties.ParentTenantId, name);
                if (tenantWithNameExists)
                {
                    var message = string.Format(Resources.Tenant_with_name_x_already_exists_in_tenant_y, name, tenant);
                    this.Logger.Warn(message);
                    this.SignupHelper.Telemetry.AvailabilityCheckFalse(message, name, baseUrl, payloadProperties.ParentTenantId, payloadProperties.ParentCollectionId);
                    return this.Ok(false);
                }

                var tenantWithUrlExists = await this.DbAccess.Tenants.DoesTenantExistAsync(baseUrl);
                if (tenantWithUrlExists)
                {
                    var message = string.Format(Resources.Tenant_with_URL_x_already_exists, baseUrl);
                    this.Logger.Warn(message);
                    this.SignupHelper.Telemetry.AvailabilityCheckFalse(message, name, baseUrl, payloadProperties.ParentTenantId, payloadProperties.ParentCollectionId);
                    return this.Ok(false);
                }
            }
            catch (SecurityTokenInvalidSignatureException sep)
            {
                // A token signature failure raised anywhere in the try becomes 400, while any
                // other exception falls to the next catch and becomes 500.
                var message = Resources.JSONWebToken_validation_failed_ + sep.Message;
                this.Logger.Warn(sep, message);
                this.SignupHelper.Telemetry.AvailabilityFailed(message, name, baseUrl);
                return this.BadRequest(Resources.The_token_could_not_be_validated);
            }
            catch (Exception ex)
            {
                var message = Resources.Tenant_availability_check_failed_ + ex.Message;
                this.Logger.Error(ex, message);
                // The null-conditional access covers failures thrown before the token payload was
                // read.
                this.SignupHelper.Telemetry.AvailabilityFailed(message, name, baseUrl, payloadProperties?.ParentTenantId, payloadProperties?.ParentCollectionId);
                return this.InternalServerError();
            }
            finally
            {
                // If the delay task itself faults, its exception is thrown from here and replaces
                // whatever result the try or catch was returning.
                await randomDelayTask;
            }

            // Reached only when no check returned early, and payloadProperties was already
            // dereferenced above, so it is non-null here.
            this.SignupHelper.Telemetry.AvailabilityCheckTrue(name, baseUrl, payloadProperties.ParentTenantId, payloadProperties.ParentCollectionId);
            return this.Ok(true);
        }
    }
}
