using System;

namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// Receives a diff: runs of the old data (by length, in order) and new data.
    /// </summary>
    public interface IDiffWriter : IDisposable
    {
        /// <summary>The next length bytes of the result are the old data at the same offset.</summary>
        void WriteOldDataMarker(long length);

        /// <summary>The next bytes of the result are these.</summary>
        void WriteNewData(byte[] buffer, int offset, int count);
    }
}
