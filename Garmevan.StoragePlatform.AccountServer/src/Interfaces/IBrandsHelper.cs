namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The brands of the licence (registered by the account server's services; the setup creates one).</summary>
    public interface IBrandsHelper
    {
    }
}
