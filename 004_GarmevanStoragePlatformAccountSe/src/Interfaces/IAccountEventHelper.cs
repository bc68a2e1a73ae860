namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Applies to an account what its client or storage server reports of it.</summary>
    public interface IAccountEventHelper
    {
        /// <summary>Enables or disables the account.</summary>
        void SetAccountEnabled(string accountGuid, bool enabled);

        /// <summary>Lets the account's client back up, or stops it.</summary>
        void SetBackupEnabled(string accountGuid, bool enabled);
    }
}
