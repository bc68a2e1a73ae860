using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Runs work in the background, each piece in a scope of its own.</summary>
    public interface IASConcurrentHelper : ISPConcurrentHelper
    {
    }
}
