namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The group service (/sys).</summary>
    public interface IGroupService
    {
        string Test();
    }
}
