namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The access service (/sys).</summary>
    public interface IAccessService
    {
        string Test();
    }
}
