using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.OtpServer;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth.Challenge
{
    /// <summary>
    /// Challenge for finding the tenants of an email address. The address is given directly and
    /// used as the delivery contact, so no request validation step is needed.
    /// </summary>
    public class FindTenantsChallenge : BaseChallenge
    {
        public FindTenantsChallenge(IOtpManager otpManager, string transactionId, NotificationType deliveryType, string emailAddress)
            : base(otpManager, transactionId, deliveryType, emailAddress, DeliveryContactType.Email)
        {
        }

        protected override OtpPurpose Purpose { get { return OtpPurpose.FindTenants; } }
        /// <summary>
        /// Like sign-up, the passcode goes to an address the caller typed in, so it has the sign-up
        /// lifetime.
        /// </summary>
        protected override int TTL { get { return ASGlobals.Settings.SignupOtpTtl; } }
    }
}
