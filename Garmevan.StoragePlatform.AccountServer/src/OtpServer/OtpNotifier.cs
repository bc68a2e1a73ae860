/*
 * Turns passcodes and password-change notices into plain-text e-mails sent through the SMTP
 * helper. Both methods first refuse any delivery type other than Email with NotSupportedException,
 * so nothing is sent for other types.
 */
using System;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer.OtpServer
{
    /// <summary>Delivers passcodes and notices by e-mail (ISmtpHelper); the account server delivers no other way.</summary>
    public class OtpNotifier : IOtpNotifier
    {
        private readonly ISmtpHelper smtpHelper;

        /// <summary>Creates the notifier over the SMTP helper.</summary>
        public OtpNotifier(ISmtpHelper smtpHelper)
        {
            this.smtpHelper = smtpHelper;
        }

        /// <inheritdoc />
        public Task SendOtpAsync(NotificationType deliveryType, string recipientAddress, string otp, OtpPurpose purpose, int ttlSeconds)
        {
            EnsureEmail(deliveryType);
            // Whole minutes, at least 1: ttlSeconds 600 gives 10, 90 gives 1, and 30 gives 0,
            // which is raised to 1.
            var minutes = Math.Max(1, ttlSeconds / 60);
            return smtpHelper.SendMailAsync(recipientAddress, "Your passcode",
                "Your passcode is " + otp + ". It is valid for " + minutes + " minutes.\r\n\r\nIf you did not ask for it, ignore this message.");
        }

        /// <inheritdoc />
        public Task SendPasswordChangedAsync(NotificationType deliveryType, string recipientAddress, string userName)
        {
            EnsureEmail(deliveryType);
            return smtpHelper.SendMailAsync(recipientAddress, "Your password was changed",
                "The password of " + userName + " was changed.\r\n\r\nIf you did not change it, contact your administrator.");
        }

        private static void EnsureEmail(NotificationType deliveryType)
        {
            if (deliveryType != NotificationType.Email)
            {
                // The methods are not async, so this exception reaches the caller directly instead
                // of through a faulted task.
                throw new NotSupportedException("Delivery contact type \"" + deliveryType + "\" is not supported by the internal AccountServer.");
            }
        }
    }
}
