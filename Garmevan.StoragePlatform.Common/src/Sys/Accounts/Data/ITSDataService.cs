/*
 * Adds a comms test flag and the saving of a named tar file from a stream to the common data
 * service.
 */
using System.IO;

namespace Garmevan.StoragePlatform.Common.Sys.Accounts.Data
{
    public interface ITSDataService : Comm.Sys.Accounts.Data.ICommonDataService
    {
        bool CommsTestFlag { get; set; }

        bool SaveTarFile(string fileName, Stream dataStream);
    }
}
