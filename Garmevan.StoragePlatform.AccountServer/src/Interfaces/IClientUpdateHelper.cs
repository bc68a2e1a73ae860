namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The newest backup client version that the accounts of a group (or of the platform) are updated to.</summary>
    public interface IClientUpdateHelper
    {
        /// <summary>The group's ClientMaxVersion; for no group, the platform's (the root group's). Null when none is set.</summary>
        string GetClientMaxVersion(int? backupGroupId = null);

        /// <summary>Sets the ClientMaxVersion of the group (of the platform for no group); false when it already was that.</summary>
        bool SetClientMaxVersion(string version, int? backupGroupId);

        /// <summary>Sets the ClientMaxVersion of the group to the version (none when null).</summary>
        bool SetClientMaxVersion(System.Version version, int? backupGroupId);
    }
}
