namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// The state of a <see cref="DeltaBlockingPatchStream"/>, and (as a byte in the patch data) the
    /// kind of the next block.
    /// </summary>
    public enum DeltaBlockingPatchState : byte
    {
        AtStartOfBlock = 0,
        /// <summary>Block: Int32 start block and Int32 block count of the old data.</summary>
        Copying = 1,
        /// <summary>Block: Int32 length and the new data.</summary>
        Inserting = 2,
        AtEndOfStream = 3
    }
}
