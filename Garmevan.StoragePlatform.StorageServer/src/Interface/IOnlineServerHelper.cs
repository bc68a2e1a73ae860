/*
 * Contract for configuring the mirror server connection: setting host and credentials, overriding
 * its address, or removing it.
 */
namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IOnlineServerHelper
    {
        void SetMirrorServer(string host, ushort port, string createKey, string user, string pass);

        void OverrideMirrorIp(string newIp, ushort newPort);

        void RemoveMirrorServer(bool persist);
    }
}
