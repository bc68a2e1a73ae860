/*
 * Orders instance entries by the raw bytes of each thumbprint's file-name hash, using the shared
 * ByteArrayComparer. It does not check for null entries.
 */
using Renvinex.Utilities.Collections;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    public class InstanceEntryFileNameComparer : IComparer<InstanceEntry>
    {
        readonly ByteArrayComparer comparer;

        public InstanceEntryFileNameComparer()
        {
            comparer = ByteArrayComparer.Instance;
        }

        public int Compare(InstanceEntry x, InstanceEntry y)
        {
            return comparer.Compare(x.Thumbprint.GetHashForFileNameOrDefault(), y.Thumbprint.GetHashForFileNameOrDefault());
        }
    }
}
