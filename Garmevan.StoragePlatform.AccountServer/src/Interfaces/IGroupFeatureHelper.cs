namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The features (plugins that are features) that the accounts of a group may use.</summary>
    public interface IGroupFeatureHelper
    {
        /// <summary>The licence numbers of the features the group, or a group above it, holds licences of, separated by commas.</summary>
        string GetGroupFeatures(int groupId);
    }
}
