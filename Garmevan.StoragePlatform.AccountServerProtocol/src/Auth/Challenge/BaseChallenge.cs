using System;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.Common.Interface;
using Renvinex.Utilities.Strings;
using static Garmevan.StoragePlatform.AccountServerProtocol.Auth.Requests;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth.Challenge
{
    /// <summary>
    /// Common part of the one-time passcode challenges: holds the transaction, the delivery option
    /// and the contact, and has the OTP manager create and send the passcode. A challenge that
    /// finds its contact while validating the request sets Contact and RecipientAddress there.
    /// </summary>
    public abstract class BaseChallenge : IChallenge
    {
        protected BaseChallenge(IOtpManager otpManager, string transactionId, NotificationType deliveryType)
        {
            OtpManager = otpManager;
            TransactionId = transactionId;
            DeliveryType = deliveryType;
        }

        protected BaseChallenge(IOtpManager otpManager, string transactionId, NotificationType deliveryType, string contact, DeliveryContactType contactType)
            : this(otpManager, transactionId, deliveryType)
        {
            Contact = contact;
            RecipientAddress = contact;
            ContactType = contactType;
        }

        protected IOtpManager OtpManager { get; }

        protected string TransactionId { get; }

        protected NotificationType DeliveryType { get; }

        /// <summary>
        /// What Contact holds; the passcode is stored against it.
        /// </summary>
        protected DeliveryContactType ContactType { get; set; } = DeliveryContactType.Email;

        /// <summary>
        /// The value the passcode is bound to, read back by the step that consumes it.
        /// </summary>
        protected string Contact { get; set; }

        /// <summary>
        /// Where the passcode is delivered.
        /// </summary>
        protected string RecipientAddress { get; set; }

        protected abstract OtpPurpose Purpose { get; }

        /// <summary>
        /// Lifetime of the passcode in seconds.
        /// </summary>
        protected abstract int TTL { get; }

        /// <summary>
        /// False stops CreateAndSendOtp from sending anything.
        /// </summary>
        protected virtual bool IsValid { get { return true; } }

        public virtual bool MustValidateRequest { get { return false; } }

        public virtual void EnsureDeliveryTypeIsValid()
        {
            if (!Enum.IsDefined(typeof(NotificationType), DeliveryType))
            {
                throw new ArgumentOutOfRangeException(nameof(DeliveryType), Resources.DeliveryContactType_x_unsupported.FormatWith(DeliveryType));
            }
        }

        public virtual Task<bool> ValidateRequestAsync(CreateChallengeRequest request)
        {
            return Task.FromResult(true);
        }

        public void CreateAndSendOtp(ICallContext callContext)
        {
            if (!IsValid)
            {
                return;
            }

            OtpManager.CreateAndSendOtp(TransactionId, Purpose, DeliveryType, Contact, ContactType, RecipientAddress, TTL, callContext);
        }
    }
}
