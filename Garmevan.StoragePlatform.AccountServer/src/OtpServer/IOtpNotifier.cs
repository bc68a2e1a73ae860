using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;

namespace Garmevan.StoragePlatform.AccountServer.OtpServer
{
    /// <summary>Delivers one-time passcodes and the notices that follow their use.</summary>
    public interface IOtpNotifier
    {
        /// <summary>Sends the passcode to the recipient.</summary>
        Task SendOtpAsync(NotificationType deliveryType, string recipientAddress, string otp, OtpPurpose purpose, int ttlSeconds);

        /// <summary>Tells the user that the password of the console user was changed.</summary>
        Task SendPasswordChangedAsync(NotificationType deliveryType, string recipientAddress, string userName);
    }
}
