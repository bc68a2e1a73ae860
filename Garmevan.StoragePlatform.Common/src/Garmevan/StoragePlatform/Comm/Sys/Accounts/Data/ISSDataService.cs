/*
 * Adds storage-server data operations to the common ones: speed tests on a stream, storage and
 * mirror status, file lists, and snapshot upload and import. The Save methods take a segmented
 * stream by ref and return a transaction; two of them also take a generation. Because the stream
 * is passed by ref, the caller's variable may hold a different stream after the call.
 * GetDataFileList's sendInterval is 0 when omitted.
 */
using System.IO;
using System.Net;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;

namespace Garmevan.StoragePlatform.Comm.Sys.Accounts.Data
{
    public interface ISSDataService : ICommonDataService
    {
        bool CommsTestFlag { get; set; }

        void MemSpeedTest(Stream stream);
        DataStorageStatus GetDataStorageStatus();
        void FileSpeedTest(Stream stream);
        void GetMissingFiles(ref Stream fileNameStream);
        DataStorageStatus GetMirrorDataStorageStatus();
        ITransaction SaveDataIndex(ref Stream segmentedDataStream);
        ITransaction SaveBackupIndexFiles(ref Stream segmentedDataStream, int generation);
        ITransaction SaveBriefCaseFiles(ref Stream segmentedDataStream);
        Stream GetDataFileList(string accountGuid, int sendInterval = 0);
        ITransaction SaveDataFiles(ref Stream segmentedDataStream, int generation);
        Stream GetAccountDirContents(Stream segmentedDataStream);
        long GetSnapshotFileLength();
        HttpStatusCode UploadSnapshot();
        void ImportSnapshotUpload();
    }
}
