/*
 * Carries a single thumbprint string for data transfer.
 */
namespace Garmevan.StoragePlatform.StorageServer.DataTransferObjects
{
    public class dtoThumbprint
    {
        public string Thumbprint { get; set; }
    }
}
