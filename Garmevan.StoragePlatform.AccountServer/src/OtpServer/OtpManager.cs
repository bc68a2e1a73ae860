/*
 * Issues six-digit one-time passcodes for a transaction and takes them through a fixed life cycle.
 * CreateAndSendOtp stores a hash and queues the e-mail, and VerifyOtp marks the record verified.
 * GetVerifiedOtpInfo and ConsumeVerifiedOtp then let the step the passcode allows read it and use
 * it up. Each check reads only the one record dataAccess.GetLatest returns for the transaction.
 * The plaintext passcode lives only in the closure handed to the concurrent helper, which resolves
 * an IOtpNotifier from the provider it passes in.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common.Interface;

using Microsoft.Extensions.DependencyInjection;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer.OtpServer
{
    /// <summary>
    /// One-time passcodes of six digits. Only a hash of the transaction and passcode is stored; a passcode can be
    /// verified once, within its lifetime and within <see cref="MaxAttempts"/> wrong tries, and is then used up by
    /// the step it allows. Passcodes are sent in the background (IOtpNotifier in a scope of its own).
    /// </summary>
    public class OtpManager : IOtpManager
    {
        /// <summary>Wrong tries after which a passcode is no longer accepted.</summary>
        public const int MaxAttempts = 5;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly TimeSpan minimumDelay;
        private readonly TimeSpan maximumDelay;
        private readonly IOneTimePasswordDataAccess dataAccess;
        private readonly IASConcurrentHelper concurrentHelper;

        /// <summary>Creates the manager; answers are delayed between minimumDelay and maximumDelay.</summary>
        public OtpManager(TimeSpan minimumDelay, TimeSpan maximumDelay, IOneTimePasswordDataAccess dataAccess, IASConcurrentHelper concurrentHelper)
        {
            this.minimumDelay = minimumDelay;
            // A maximum below the minimum is raised to it, so the range is never negative; min 1 s
            // and max 0.5 s give a fixed 1 s wait.
            this.maximumDelay = maximumDelay < minimumDelay ? minimumDelay : maximumDelay;
            this.dataAccess = dataAccess;
            this.concurrentHelper = concurrentHelper;
        }

        /// <inheritdoc />
        public Task WaitForRandomDurationAsync()
        {
            var range = (long)(maximumDelay - minimumDelay).TotalMilliseconds;
            // GetInt32's bound is exclusive, hence the + 1: min 200 ms and max 700 ms give range
            // 500, GetInt32(501) gives 0 to 500, and the wait is 200 to 700 ms. A zero range waits
            // exactly the minimum.
            var delay = minimumDelay.TotalMilliseconds + (range > 0 ? RandomNumberGenerator.GetInt32((int)Math.Min(range, int.MaxValue) + 1) : 0);
            return Task.Delay(TimeSpan.FromMilliseconds(delay));
        }

        /// <inheritdoc />
        public void CreateAndSendOtp(string transactionId, OtpPurpose purpose, NotificationType deliveryType, string contact, DeliveryContactType contactType, string recipientAddress, int ttlSeconds, ICallContext callContext)
        {
            if (string.IsNullOrEmpty(transactionId))
            {
                throw new ArgumentException("A transaction id is required", nameof(transactionId));
            }

            // Uniform over 0 to 999999 and zero-padded, so 4217 becomes "004217"; Hash and the
            // e-mail both use this string.
            var otp = RandomNumberGenerator.GetInt32(1000000).ToString("D6", CultureInfo.InvariantCulture);
            // The record is stored before anything is sent, so it exists even when delivery later
            // fails.
            dataAccess.Add(new OtpInfo
            {
                TransactionId = transactionId,
                OtpPurpose = purpose,
                DeliveryType = deliveryType,
                DeliveryContact = contact,
                DeliveryContactType = contactType,
                CodeHash = Hash(transactionId, otp),
                ExpiresOn = DateTime.UtcNow.AddSeconds(ttlSeconds),
            });
            logger.Info("Passcode for {0} created for transaction {1} by {2}", purpose, transactionId, callContext?.RemoteAddress);

            // Queued, not awaited: the caller returns at once, and a send failure, such as the
            // NotSupportedException OtpNotifier throws for a non-email type, is only logged.
            concurrentHelper.Queue(provider =>
            {
                try
                {
                    provider.GetRequiredService<IOtpNotifier>().SendOtpAsync(deliveryType, recipientAddress, otp, purpose, ttlSeconds).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    logger.Error(e, "The passcode of transaction {0} could not be sent: {1}", transactionId, e.Message);
                }
            });
        }

        /// <inheritdoc />
        public bool VerifyOtp(string transactionId, string otp, OtpPurpose purpose)
        {
            var stored = string.IsNullOrEmpty(transactionId) ? null : dataAccess.GetLatest(transactionId);
            // These rejections count no attempt. The passcode must fit the purpose, be neither
            // verified nor used, be unexpired and have fewer than MaxAttempts wrong tries, so it
            // verifies only once.
            if (stored == null || !Matches(stored.OtpPurpose, purpose) || stored.Verified || stored.Used || stored.ExpiresOn < DateTime.UtcNow || stored.Attempts >= MaxAttempts)
            {
                return false;
            }

            // A null passcode is hashed as empty and so never matches. Both sides are hex strings
            // from Hash, compared as ASCII bytes in fixed time.
            var given = Encoding.ASCII.GetBytes(Hash(transactionId, otp ?? string.Empty));
            if (!CryptographicOperations.FixedTimeEquals(given, Encoding.ASCII.GetBytes(stored.CodeHash)))
            {
                // Only a wrong code counts: after the fifth, Attempts is 5 and the check above
                // refuses even the right code.
                stored.Attempts++;
                dataAccess.Update(stored);
                return false;
            }

            stored.Verified = true;
            dataAccess.Update(stored);
            return true;
        }

        /// <inheritdoc />
        public OtpInfo GetVerifiedOtpInfo(string transactionId, OtpPurpose purpose)
        {
            var stored = string.IsNullOrEmpty(transactionId) ? null : dataAccess.GetLatest(transactionId);
            // Expiry is checked again, so a verified passcode must still be used before ExpiresOn.
            return stored != null && Matches(stored.OtpPurpose, purpose) && stored.Verified && !stored.Used && stored.ExpiresOn >= DateTime.UtcNow ? stored : null;
        }

        /// <inheritdoc />
        public void ConsumeVerifiedOtp(string transactionId, OtpPurpose purpose)
        {
            // Throws unless VerifyOtp succeeded for this purpose and the passcode is still unused
            // and unexpired.
            var stored = GetVerifiedOtpInfo(transactionId, purpose) ?? throw new InvalidOperationException("Transaction " + transactionId + " has no verified passcode");
            stored.Used = true;
            dataAccess.Update(stored);
        }

        /// <inheritdoc />
        public Task SendPasswordChangedNotificationAsync(string userName, bool admin, string emailAddress, NotificationType deliveryType, string phoneNumber)
        {
            // Any type other than Email takes the phone number.
            var recipient = deliveryType == NotificationType.Email ? emailAddress : phoneNumber;
            if (string.IsNullOrEmpty(recipient))
            {
                logger.Warn("No notice of the changed password of {0}: no address", userName);
                return Task.CompletedTask;
            }

            // The returned task is complete before the notice is sent; failures are only logged.
            concurrentHelper.Queue(provider =>
            {
                try
                {
                    provider.GetRequiredService<IOtpNotifier>().SendPasswordChangedAsync(deliveryType, recipient, userName).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    logger.Error(e, "The notice of the changed password of {0} could not be sent: {1}", userName, e.Message);
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>A reset-password passcode is sent (SendResetPasswordToken) and then asked for as ResetPassword.</summary>
        private static bool Matches(OtpPurpose stored, OtpPurpose asked)
        {
            // Stored SendResetPasswordToken asked as ResetPassword gives true; the reverse gives
            // false.
            return stored == asked || (asked == OtpPurpose.ResetPassword && stored == OtpPurpose.SendResetPasswordToken);
        }

        private static string Hash(string transactionId, string otp)
        {
            // The transaction id goes into the hash with a ":" separator, so the same six digits
            // hash differently per transaction; the result is 64 uppercase hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(transactionId + ":" + otp)));
        }
    }
}
