/*
 * Plain holder for a success flag, an error message and an exception, with no behavior of its own.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.MalwareScan
{
    internal class TestScanResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
    }
}
