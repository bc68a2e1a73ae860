namespace Renvinex.Utilities.FileSystem
{
    /// <summary>
    /// Whether and when a listing returns directories beside files.
    /// </summary>
    public enum ReturnDirectories
    {
        /// <summary>Files only.</summary>
        Never,
        /// <summary>A directory before the entries below it.</summary>
        BeforeChildren,
        /// <summary>A directory after the entries below it.</summary>
        AfterChildren,
        /// <summary>Directories only.</summary>
        Only,

        // The names the indexing part uses.
        Exclude = Never,
        DoNotSearch = Never,
        Include = BeforeChildren
    }
}
