namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Sends the settings of the accounts of a group to their storage servers in the background.</summary>
    public interface IConcurrentAccountSettingsUpdater
    {
        /// <summary>Queues the update of the settings of each account of the group (and of the groups below it when includeChildGroups).</summary>
        void QueueUpdateAllAccountSettingsForGroupOnSS(int groupId, bool includeChildGroups);
    }
}
