/*
 * Completes a password reset. It takes the new password from the JSON body and a transaction ID
 * from the Bearer Authorization header, then looks up the OTP verified for that ID with purpose
 * ResetPassword. The OTP's DeliveryContact is used as the integer ID of the user to update. The
 * new hash is saved before the OTP is consumed and before the change notification is sent, so a
 * failure while saving leaves the OTP verified for a retry.
 */
using System;
using System.Data.Entity;
using System.IO;
using System.Net.Http;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using Garmevan.StoragePlatform.AccountServer.Properties;
using Garmevan.StoragePlatform.AccountServerProtocol.Api;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities.Strings;
using Conversion = Renvinex.Utilities.Strings.Conversion;
using System.Threading.Tasks;
using System.Threading;
using Renvinex.Utilities;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth
{
    [Route("auth/[controller]")]
    public class PasswordController : ASBaseApiController
    {
        private readonly IDbAccess _dbAccess;
        private readonly IOtpManager _otpManager;

        public PasswordController(IDbAccess dbAccess,
            IOtpManager otpManager)
        {
            _dbAccess = dbAccess;
            _otpManager = otpManager;
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody]Requests.ChangePasswordRequest request)
        {
            if (request == null)
            {
                return BadRequest(Resources.POST_body_is_required);
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Null when the Authorization header is missing, its scheme is not exactly "Bearer",
            // or its parameter is blank.
            string transactionId = Requests.OtpRequestUtils.ExtractRequestTransactionIdFromHeaders(Request);
            if (Formatting.IsNullOrEmpty(transactionId))
            {
                Logger.Warn("A request was made that contained a missing transaction ID");
                return BadRequest(Resources.Transaction_ID_is_required);
            }
            var verifiedOtp = _otpManager.GetVerifiedOtpInfo(transactionId, OtpPurpose.ResetPassword);
            if (verifiedOtp == null)
            {
                Logger.Warn("A change password request was made that contained an invalid, used or expired OTP");
                return BadRequest(Resources.OTP_is_not_valid);
            }
            //Assuming that binding between AccessUser and OTP has been made successfully at this point
            int accessUserId;
            // DeliveryContact holds the user ID as text here, for example "42"; a non-numeric
            // value is reported as a server error, not a client error.
            if (!int.TryParse(verifiedOtp.DeliveryContact, out accessUserId))
            {
                Logger.Warn($"Unable to parse OTP DeliveryContact '{verifiedOtp.DeliveryContact}' as integer AccessUserId");
                return InternalServerError(new InvalidDataException("Access User data was not in the expected format"));
            }
            // Soft-deleted users are excluded, and SingleOrDefaultAsync throws if more than one
            // row matches the ID.
            var accessUser = await _dbAccess.AccessUser.SingleOrDefaultAsync(item => item.Id.Equals(accessUserId) && !item.Deleted);
            if (accessUser == null)
            {
                Logger.Warn($"User with ID {accessUserId} not found");
                return InternalServerError(new InvalidDataException("Access User was not found linked to transactionId " + transactionId));
            }
            // The stored value is the Base64 text of the password's hash bytes, computed from the
            // password exactly as received.
            accessUser.PasswordHash = Conversion.ToBase64(Conversion.ToMD5Hash(request.Password));
            await _dbAccess.SaveChangesAsync(CancellationToken.None);

            _otpManager.ConsumeVerifiedOtp(transactionId, OtpPurpose.ResetPassword); //After the request is processed, the OTP must be marked as Used (preventing any further use for any action)

            var callContext = this.GetCallContext();
            callContext.UserName = accessUser.Name;
            // The notification goes to the user's stored email address, and callContext.UserName
            // is set first so it names the account that was just changed.
            await _otpManager.SendPasswordChangedNotificationAsync(callContext.UserName, callContext.Admin, accessUser.EmailAddress, NotificationType.Email, null);
            return Ok();
        }
    }
}
