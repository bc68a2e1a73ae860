namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The plugins (licensed editions and features) of the platform, by their licence numbers.</summary>
    public interface IPluginManager
    {
        /// <summary>The id of the plugin with the licence number; throws when there is none.</summary>
        int GetPluginId(int pluginNr);

        /// <summary>The description of the plugin with the licence number; null when there is none.</summary>
        string GetPluginName(int pluginNr);

        /// <summary>Whether the licence number is that of a feature.</summary>
        bool IsFeature(int pluginNr);

        /// <summary>The id of the plugin with the licence number when the group, or a collection above it, has a licence of it free; else -1.</summary>
        int GetAvailablePluginForGroup(int groupId, int pluginNr);
            /// <summary>One entry per plugin: its licences on the server (-1: unlimited) and how many accounts use it.</summary>
        DataContract.LegacyPluginInfo[] GetLegacyPluginInfo();

        /// <summary>Gives (allocate) or takes the plugins of the named accounts of the group; an error entry for each that fails.</summary>
        DataContract.AccountPluginAllocationError[] AllocatePluginsToAccounts(int groupId, DataContract.AccountPluginAllocation[] plugins);
    }
}
