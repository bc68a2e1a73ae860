/*
 * Two comparers of byte arrays by contents. ByteArrayComparer orders them byte by byte, with null
 * first and a shorter prefix before the longer array, and borrows HashComparer's equality and
 * hash, so equal contents always hash alike.
 */
using System;
using System.Collections.Generic;

namespace Renvinex.Utilities.Collections
{
    /// <summary>Byte-wise order of byte arrays.</summary>
    public sealed class ByteArrayComparer : IComparer<byte[]>, IEqualityComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new ByteArrayComparer();

        public int Compare(byte[] x, byte[] y) => Extensions.CompareTo(x, y);

        public bool Equals(byte[] x, byte[] y) => HashComparer.Instance.Equals(x, y);

        public int GetHashCode(byte[] bytes) => HashComparer.Instance.GetHashCode(bytes);
    }

    /// <summary>Equality of hashes (byte arrays) by their contents, for dictionary keys.</summary>
    public sealed class HashComparer : IEqualityComparer<byte[]>
    {
        public static readonly HashComparer Instance = new HashComparer();

        public bool Equals(byte[] x, byte[] y) => x.ContentsEquals(y);

        public int GetHashCode(byte[] obj)
        {
            // A null array hashes to 0, fitting ContentsEquals, where two nulls are equal.
            if (obj == null)
            {
                return 0;
            }
            // HashCode is seeded per process, so these hashes must not be stored or compared
            // across runs.
            var hash = new HashCode();
            hash.AddBytes(obj);
            return hash.ToHashCode();
        }
    }
}
