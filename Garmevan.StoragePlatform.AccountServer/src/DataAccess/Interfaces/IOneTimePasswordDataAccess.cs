using Garmevan.StoragePlatform.AccountServer.OtpServer;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces
{
    /// <summary>The stored one-time passcodes.</summary>
    public interface IOneTimePasswordDataAccess
    {
        /// <summary>Stores a new passcode.</summary>
        void Add(OtpInfo otp);

        /// <summary>The newest passcode of the transaction; null when it has none.</summary>
        OtpInfo GetLatest(string transactionId);

        /// <summary>Stores the attempts and the verified and used flags of the passcode.</summary>
        void Update(OtpInfo otp);
    }
}
