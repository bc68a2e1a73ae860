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

        // The same values under the names the other parts use.
        Exclude = Never, DoNotSearch = Never, None = Never, NONE = Never, No = Never, NoDirectories = Never, Neither = Never, Files = Never, FilesOnly = Never,
        Include = BeforeChildren, Yes = BeforeChildren, IncludeDirectories = BeforeChildren, Directories = BeforeChildren, FilesAndDirectories = BeforeChildren, Folders = BeforeChildren, Subdirectories = BeforeChildren, SubDirectories = BeforeChildren,
        DirectoriesOnly = Only, DirsOnly = Only, OnlyDirectories = Only, ExcludeFiles = Only
    }
}
