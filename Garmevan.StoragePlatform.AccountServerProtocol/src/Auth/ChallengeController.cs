/*
 * Handles a POST asking for a one-time passcode by picking a challenge object from the request's
 * OTP purpose, then taking it through a delivery-type check, optional request validation and
 * sending. A random-duration delay starts before the challenge work and is awaited in the finally
 * block, so every path past the body checks waits for it, including exceptions. Telemetry records
 * each request, invalid or failed requests, and sends. A request that fails validation gets the
 * same tx_id response as a sent OTP.
 */
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using Garmevan.StoragePlatform.AccountServer.Properties;
using Garmevan.StoragePlatform.AccountServerProtocol.Api;
using Garmevan.StoragePlatform.AccountServerProtocol.Auth.Challenge;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IdentityModel;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth
{
    /// <summary>
    /// The [controller] token takes the class name without its "Controller" suffix, giving the
    /// route auth/challenge.
    /// </summary>
    [Route("auth/[controller]")]
    public class ChallengeController : ASBaseDbApiController
    {
        private readonly IOtpManager _otpManager;
        private readonly IOtpTelemetry _otpTelemetry;

        public ChallengeController(IDbAccess dbAccess, IOtpManager otpManager, IOtpTelemetry otpTelemetry) : base(dbAccess)
        {
            _otpManager = otpManager;
            _otpTelemetry = otpTelemetry;
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] Requests.CreateChallengeRequest request)
        {
            // These early 400 responses return before the random delay is started, so they are not
            // delayed.
            if (request == null)
            {
                return BadRequest(Resources.POST_body_is_required);
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The same id is handed to the challenge, to telemetry and to the response.
            string transactionId = Requests.OtpRequestUtils.GetOrCreateRequestTransactionId(Request);

            // Delay to mitigate mass enumeration of accounts.
            Task randomDelayTask = _otpManager.WaitForRandomDurationAsync();

            // The delay task runs while the challenge work proceeds; the finally block keeps the
            // response from leaving before it completes.
            try
            {
                IChallenge challenge;

                //Create appropriate challenge based on purpose of the requested OTP
                switch (request.OtpPurpose)
                {
                    case OtpPurpose.Signup:
                        challenge = new SignupChallenge(_otpManager, transactionId, request.DeliveryType, request.EmailAddress);
                        break;
                    case OtpPurpose.ResetPassword:
                        // Only this challenge receives database access, and it does not receive
                        // the email address that the other two take.
                        challenge = new ResetPasswordChallenge(DbAccess, _otpManager, transactionId, request.DeliveryType);
                        break;
                    case OtpPurpose.FindTenants:
                        challenge = new FindTenantsChallenge(_otpManager, transactionId, request.DeliveryType, request.EmailAddress);
                        break;
                    default:
                        // An unknown purpose logs a failure and throws before OtpRequested is
                        // logged; the exception leaves Post after the delay is awaited.
                        _otpTelemetry.OtpRequestFailed(Properties.Resources.Invalid_OtpPurpose, request.Tenant, request.EmailAddress, request.DeliveryType, request.OtpPurpose);
                        throw new ArgumentOutOfRangeException(nameof(request.OtpPurpose));
                }

                // Log that an OTP was requested (regardless of whether request results in OTP being sent)
                _otpTelemetry.OtpRequested(request.Tenant, request.EmailAddress, request.DeliveryType, request.OtpPurpose);

                // Ensure Delivery type is valid or throw exception before processing further logic
                challenge.EnsureDeliveryTypeIsValid();

                // Create/validate request if required
                if (challenge.MustValidateRequest)
                {
                    // Only a BadRequestException from validation becomes a 400 here; exceptions
                    // from EnsureDeliveryTypeIsValid or CreateAndSendOtp are not caught in this
                    // method.
                    try
                    {
                        //if request invalid, return a transactionId that cannot be found in cache. (to mitigate account enumeration)
                        if (!await challenge.ValidateRequestAsync(request))
                        {
                            _otpTelemetry.OtpRequestInvalid(transactionId, request.Tenant, request.EmailAddress, request.DeliveryType, request.OtpPurpose);
                            // The response has the same 200 shape as a successful send, but no OTP
                            // was sent for this id.
                            return CreateTransactionIdResponse(transactionId);
                        }
                    }
                    catch (BadRequestException e)
                    {
                        _otpTelemetry.OtpRequestFailed(e.Message, request.Tenant, request.EmailAddress, request.DeliveryType, request.OtpPurpose);
                        return BadRequest(e.Message);
                    }
                }

                // Create and send OTP
                challenge.CreateAndSendOtp(GetCallContext());

                // Log OTP Sent
                _otpTelemetry.OtpSent(transactionId, request.Tenant, request.EmailAddress, request.DeliveryType, request.OtpPurpose);

                // Return tx_Id
                return CreateTransactionIdResponse(transactionId);
            }
            finally
            {
                // Wait for random delay to expire to mitigate risk of mass enumeration of accounts.
                await randomDelayTask;
            }
        }

        /// <summary>
        /// Serialises as a 200 OK with a body of the form {"tx_id": id}.
        /// </summary>
        IActionResult CreateTransactionIdResponse(string transactionId)
        {
            return Ok(new
            {
                tx_id = transactionId
            });
        }
    }
}
