/*
 * A signup challenge. The email address goes straight to the base as an Email contact with no
 * validation step of its own, and the OTP purpose and lifetime come from the signup settings.
 */
using Garmevan.StoragePlatform.AccountServer;
using NLog;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OtpServer;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth.Challenge
{
    public class SignupChallenge : BaseChallenge
    {
        public SignupChallenge(IOtpManager otpManager, string transactionId, NotificationType deliveryType, string emailAddress) 
            : base(otpManager, transactionId, deliveryType, emailAddress, DeliveryContactType.Email)
        {
        }

        protected override OtpPurpose Purpose { get { return OtpPurpose.Signup; } }
        protected override int TTL { get { return ASGlobals.Settings.SignupOtpTtl; } }
    }
}
