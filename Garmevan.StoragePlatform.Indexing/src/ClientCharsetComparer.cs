using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// Orders names the way the backup client sorts them: without regard to case, character by
    /// character on the upper-case form, then by length. (The client's own charset table, an
    /// internal binary resource of Renvinex.Utilities, is not part of this checkout and nothing reads it.)
    /// </summary>
    public class ClientCharsetComparer : IComparer<string>
    {
        public static ClientCharsetComparer Instance { get; } = new ClientCharsetComparer();

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            int length = Math.Min(x.Length, y.Length);
            for (int i = 0; i < length; i++)
            {
                int result = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[i]));
                if (result != 0) return result;
            }
            return x.Length.CompareTo(y.Length);
        }
    }
}
