/*
 * Shared data-service calls: server GUID and version, and saving account files from a ref stream
 * into a transaction.
 */
using System;
using System.IO;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Comm.Sys.Accounts.Data
{
    public interface ICommonDataService : IDisposable
    {
        string GetServerGuid();

        Version GetServerVersion();

        ITransaction SaveAccountFiles(ref Stream segmentedDataStream);
    }
}
