using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using Garmevan.StoragePlatform.AccountServerProtocol.Api;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth
{
    /// <summary>
    /// Checks the passcode of a challenge (POST auth/Challenge) against its transaction id, given as
    /// the bearer value of the Authorization header. A verified transaction is what the sign-up,
    /// password and tenant look-up requests then accept.
    /// </summary>
    [Route("auth/[controller]")]
    public class ValidateController : ASBaseDbApiController
    {
        private readonly IOtpManager _otpManager;

        public ValidateController(IDbAccess dbAccess, IOtpManager otpManager) : base(dbAccess)
        {
            _otpManager = otpManager;
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] Requests.VerifyChallengeRequest request)
        {
            if (request == null)
            {
                return BadRequest(Resources.POST_body_is_required);
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            string transactionId = Requests.OtpRequestUtils.ExtractRequestTransactionIdFromHeaders(Request);
            if (Formatting.IsNullOrEmpty(transactionId))
            {
                return BadRequest(Resources.Transaction_ID_is_required);
            }

            // Like the challenge itself, the answer is held back so its timing tells nothing.
            Task randomDelayTask = _otpManager.WaitForRandomDurationAsync();
            try
            {
                if (!_otpManager.VerifyOtp(transactionId, request.Otp, request.OtpPurpose))
                {
                    Logger.Warn("A passcode check was made with an invalid, used or expired passcode");
                    return BadRequest(Resources.Transaction_ID_is_not_valid);
                }

                return Ok(new
                {
                    tx_id = transactionId
                });
            }
            finally
            {
                await randomDelayTask;
            }
        }
    }
}
