/*
 * Holds a file's name, date and size, with the size stored in whole kibibytes.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.Structs
{
    public struct FileProperties
    {
        public DateTime date;
        public string name;
        public int size;
        public FileProperties(string name, DateTime date, long sizeInBytes)
        {
            this.name = name;
            this.date = date;
            // Zero or negative gives 0; 3000 bytes divides down to 2; anything from 1 to 1023
            // bytes rounds up to 1.
            if (sizeInBytes <= 0) { this.size = 0; return; }
            if (1024 <= sizeInBytes) { this.size = (int)(sizeInBytes / 1024); return; }
            this.size = 1;
        }
    }
}
