/*
 * Holds a settable status string and message, with no behaviour.
 */
namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.client
{
    public class InstantDataStatus
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
