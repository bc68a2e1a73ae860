/*
 * A password-reset challenge that must pass validation before it counts as valid.
 * ValidateRequestAsync requires an absolute tenant URL for a known tenant that is not tied to an
 * identity management system. It then looks for a non-deleted user in that tenant whose email
 * matches. Tenant problems throw BadRequestException, while a missing user only returns false. On
 * success it sets Contact and RecipientAddress and raises the flag that IsValid reports. The OTP
 * purpose and lifetime come from the reset-password settings.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer;
using NLog;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using static Garmevan.StoragePlatform.AccountServerProtocol.Auth.Requests;
using System.IdentityModel;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth.Challenge
{
    public class ResetPasswordChallenge : BaseChallenge
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ResetPasswordChallenge(IDbAccess dbAccess, IOtpManager otpManager, string transactionId, NotificationType deliveryType) : base(otpManager, transactionId, deliveryType)
        {
            _dbAccess = dbAccess;
        }
        private readonly IDbAccess _dbAccess;
        

        public override bool MustValidateRequest { get { return true; } }

        /// <summary>
        /// If the email address was valid and found to be valid then return true otherwise returns false.
        /// </summary>
        public override async Task<bool> ValidateRequestAsync(CreateChallengeRequest request)
        {
            if (request.Tenant.IsNullOrEmpty())
            {
                _logger.Warn("A reset password request was made that contained a missing tenant");
                throw new BadRequestException(Properties.Resources.Tenant_value_is_required);
            }

            // Only absolute URIs pass: a bare host name with no scheme is rejected here.
            if (!Uri.TryCreate(request.Tenant, UriKind.Absolute, out var tenantUri))
            {
                _logger.Warn("A reset password request was made that contained an invalid tenant URL");
                throw new BadRequestException(Properties.Resources.x_is_not_a_valid_URL_for_this_tenant.FormatWith(request.Tenant));
            }

            var tenant = await _dbAccess.Tenants.SingleOrDefaultAsync(tenantUri);
            if (tenant == null)
            {
                _logger.Warn("A reset password request was made that contained a tenant URL that could not be found");
                throw new BadRequestException(Properties.Resources.The_tenant_x_could_not_be_found.FormatWith(request.Tenant));
            }
            // Tenants connected to an identity management system are refused, and the same
            // resource text is both logged and thrown.
            if (tenant.ImsEnabled)
            {
                _logger.Warn(Properties.Resources.A_reset_password_request_was_made_for_an_account_with_a_tenant_that_is_connected_to_an_identity_management_system);
                throw new BadRequestException(Properties.Resources.A_reset_password_request_was_made_for_an_account_with_a_tenant_that_is_connected_to_an_identity_management_system);
            }
            // The email is compared without regard to case, and only within the tenant found
            // above.
            var adminUser = await _dbAccess.AccessUser.SingleOrDefaultAsync(x => !x.Deleted && x.TenantId == tenant.Id && request.EmailAddress.Equals(x.EmailAddress, StringComparison.OrdinalIgnoreCase));
            if (adminUser == null)
            {
                _logger.Warn("User with email {0} not found in Tenant {1}", request.EmailAddress, tenant.Id);
                // No exception here, so _validated stays false and IsValid reports false.
                return false;
            }

            // Contact is the user id in invariant form, and the recipient uses the stored email
            // rather than the request's spelling.
            Contact = adminUser.Id.ToInvariantString();
            RecipientAddress = adminUser.EmailAddress;
            _validated = true;
            return true;
        }

        protected override OtpPurpose Purpose { get { return OtpPurpose.SendResetPasswordToken; } }
        protected override int TTL { get { return ASGlobals.Settings.ResetPasswordOtpTtl; } }
        // First check the request is valid (as per ValidateRequestAsync()) then make sure (below) that we return
        // false in IsValid if ValidateRequestAsync() failed.
        private bool _validated;
        /// <summary>
        /// Stays false until ValidateRequestAsync succeeds on this instance.
        /// </summary>
        protected override bool IsValid { get { return _validated; } }
    }
}
