namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The backup accounts of the groups: their passwords, names and states.</summary>
    public interface IAccountManager
    {
        /// <summary>Deletes the account on its storage server, then marks it deleted here.</summary>
        void DeleteAccount(string accountGuid);

        /// <summary>Whether the password is the account's.</summary>
        bool VerifyPassword(string accountGuid, string password);

        /// <summary>Sets a new password; throws ApplicationException when the old one is not the account's.</summary>
        void ChangePassword(string accountGuid, string oldPassword, string newPassword);

        /// <summary>Whether the password is that of the account with the name in the group.</summary>
        bool IsUserPassword(int groupId, string userName, string password);

        /// <summary>Sets the password of the account with the name in the group without the old one.</summary>
        void OverrideUserPassword(int groupId, string userName, string newPassword);

        /// <summary>Renames the account; throws when its group holds an account with the name.</summary>
        void RenameAccount(string accountGuid, string newName);

        /// <summary>The protocol version of the account's client as it last told it; null when unknown or there is no such account.</summary>
        int? ClientProtocolVersion(string accountGuid);

        /// <summary>Sets the console's notes on the account.</summary>
        void UpdateNote(string accountGuid, string notes);

        /// <summary>Enables or disables the accounts with the names in the group, and lets them back up or not.</summary>
        void SetAccountEnabled(int groupId, string[] userNames, bool enabled, bool backupEnabled);
    }
}
