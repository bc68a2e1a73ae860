using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.OtpServer
{
    /// <summary>
    /// One-time passcodes: created for a transaction and sent, checked once (verified), then used up by the step
    /// they allow.
    /// </summary>
    public interface IOtpManager
    {
        /// <summary>Waits a random time between the minimum and maximum OTP delays, so that answers tell nothing by their timing.</summary>
        Task WaitForRandomDurationAsync();

        /// <summary>Creates a passcode for the transaction, bound to the contact, and sends it to the recipient in the background.</summary>
        void CreateAndSendOtp(string transactionId, OtpPurpose purpose, NotificationType deliveryType, string contact, DeliveryContactType contactType, string recipientAddress, int ttlSeconds, ICallContext callContext);

        /// <summary>Checks the passcode of the transaction; true marks it verified. Wrong, expired or used passcodes give false.</summary>
        bool VerifyOtp(string transactionId, string otp, OtpPurpose purpose);

        /// <summary>The verified, unused and unexpired passcode of the transaction for the purpose; null when there is none.</summary>
        OtpInfo GetVerifiedOtpInfo(string transactionId, OtpPurpose purpose);

        /// <summary>Uses up the verified passcode of the transaction.</summary>
        void ConsumeVerifiedOtp(string transactionId, OtpPurpose purpose);

        /// <summary>Tells the user that the password of the console user was changed.</summary>
        Task SendPasswordChangedNotificationAsync(string userName, bool admin, string emailAddress, NotificationType deliveryType, string phoneNumber);
    }
}
