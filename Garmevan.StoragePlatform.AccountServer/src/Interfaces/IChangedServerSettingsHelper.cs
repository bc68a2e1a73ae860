namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The server settings changed since the servers were last told. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IChangedServerSettingsHelper
    {
    }
}
