using System;

namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// Computes a diff from the old data and the new data (old data first) into an <see cref="IDiffWriter"/>;
    /// disposing finishes it.
    /// </summary>
    public interface IDiffCalculator : IDisposable
    {
        void WriteOldData(byte[] buffer, int offset, int count);

        void SignalOldDataComplete();

        void WriteNewData(byte[] buffer, int offset, int count);

        void SignalNewDataComplete();
    }
}
