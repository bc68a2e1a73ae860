/*
 * Records signup events: requested, OTP valid, failed, successful, and welcome email failures. It
 * also records token requests and issuance, and name availability requests with their outcomes.
 * TransactionId is write-only. Failure events take a reason string, and the availability failure
 * event takes optional tenant and collection ids.
 */
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Interfaces
{
    public interface ISignupTelemetry
    {
        string TransactionId { set; }
        void SignupRequested(dtoTenantSignup tenantDetails, string sessionId = null);
        void SignupOtpValid(string emailAddress);
        void SignupFailed(string reason, string emailAddress = null);
        void SignupSuccessful(string emailAddress, dtoTenantSignup tenantDetails);
        void WelcomeEmailFailedToSend(string emailAddress);

        void TokenIssued(string username, string collectionId, string tenantId);

        void TokenRequested(string username, string groupGuid);

        void AvailabilityRequested(string name, string baseUrl);
        void AvailabilityFailed(string reason, string name, string baseUrl, int? tenantId = null, int? collectionId = null);
        void AvailabilityCheckTrue(string name, string baseUrl, int tenantId, int collectionId);
        void AvailabilityCheckFalse(string reason, string name, string baseUrl, int tenantId, int collectionId);
    }
}
