/*
 * Orders instance entries by their pre-patch thumbprints, converted to byte arrays through
 * Thumbprint's explicit conversion and compared byte by byte with the shared ByteArrayComparer.
 */
using Renvinex.Utilities.Collections;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    public class InstanceEntryPrePatchComparer : IComparer<InstanceEntry>
    {
        readonly ByteArrayComparer comparer;

        public InstanceEntryPrePatchComparer()
        {
            comparer = ByteArrayComparer.Instance;
        }

        public int Compare(InstanceEntry x, InstanceEntry y)
        {
            return comparer.Compare((byte[])x.PrePatchThumbprint, (byte[])y.PrePatchThumbprint);
        }
    }
}
