using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;

namespace Garmevan.StoragePlatform.AccountServer.OtpServer
{
    /// <summary>Records the steps of a one-time passcode request (auth/challenge) as telemetry events.</summary>
    public interface IOtpTelemetry
    {
        /// <summary>A passcode was asked for, whether or not one is sent.</summary>
        void OtpRequested(string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose);

        /// <summary>The request did not validate; no passcode was sent.</summary>
        void OtpRequestInvalid(string transactionId, string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose);

        /// <summary>The request failed with the reason.</summary>
        void OtpRequestFailed(string reason, string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose);

        /// <summary>A passcode was sent.</summary>
        void OtpSent(string transactionId, string tenant, string emailAddress, NotificationType deliveryType, OtpPurpose purpose);
    }
}
