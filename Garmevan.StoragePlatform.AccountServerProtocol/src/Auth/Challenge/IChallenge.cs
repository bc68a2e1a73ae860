using System.Threading.Tasks;
using static Garmevan.StoragePlatform.AccountServerProtocol.Auth.Requests;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth.Challenge
{
    /// <summary>
    /// One login challenge: checks the request and the delivery option, then creates and sends a
    /// one-time password.
    /// </summary>
    public interface IChallenge
    {
        /// <summary>
        /// Indicate whether the request must be validated.
        /// </summary>
        bool MustValidateRequest { get; }

        /// <summary>
        /// Ensure provided delivery option is still valid, and if not throws an exception.
        /// </summary>
        void EnsureDeliveryTypeIsValid();

        /// <summary>
        /// Validate the request; if any validation fails, raise an exception.
        /// </summary>
        /// <param name="request">Authentication request to validate.</param>
        Task<bool> ValidateRequestAsync(CreateChallengeRequest request);

        /// <summary>
        /// Create and send the challenge as necessary.
        /// </summary>
        void CreateAndSendOtp(ICallContext callContext);
    }
}
