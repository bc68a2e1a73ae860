using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Xunit;
using Xunit.Abstractions;

namespace StorageServer.Tests
{
    public class Scratch
    {
        private readonly ITestOutputHelper output;
        public Scratch(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Export()
        {
            var client = Gen3Client.Create("k");
            client.Backup(new DateTime(2024, 3, 1, 10, 11, 46, DateTimeKind.Utc), new Dictionary<string, byte[]> { { "small.txt", new byte[] { 1, 2, 3 } } });
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            var dataIndex = new DataIndex(Path.Combine(client.AccountDir, "Data"), client.DataKey, false);
            dataIndex.LoadFromFile(Path.Combine(client.AccountDir, "Data", "DataIndex.dat"), null);
            var entry = dataIndex.GetAllEntries().Single();
            try
            {
                var dataFile = new DataFileGen3(dataIndex, dataIndex.GetValidEntry(entry.Thumbprint));
                using (var s = dataFile.GetResultingDataStream())
                {
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    output.WriteLine(BitConverter.ToString(ms.ToArray()));
                }
            }
            catch (Exception e) { output.WriteLine(e.ToString()); }
        }
    }
}
