namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// Kind of an index entry. The value is the type byte of the v1-v3 client index records, where
    /// 3 ends the index. The second names are the ones other parts use for the same kinds.
    /// </summary>
    public enum IndexEntryType : byte
    {
        FullFile = 0,
        PatchFile = 1,
        Unchanged = 2,
        Terminator = 3,
        Directory = 4,
        InlineItem = 5,
        EmbeddedFile = 6,
        HashlessFile = 7,
        SymLink = 8,
        OpenFile = 9,
        Image = 10,

        File = FullFile,
        FileNew = FullFile,
        PhysicalFile = FullFile,
        Patch = PatchFile,
        FilePatch = PatchFile,
        Delta = PatchFile,
        FileUnchanged = Unchanged,
        SisFile = Unchanged,
        Folder = Directory,
        Inline = InlineItem,
        Embedded = EmbeddedFile,
        EmbeddedPhys = EmbeddedFile,
        Hashless = HashlessFile,
        HashlessPhys = HashlessFile,
        Link = SymLink
    }

    /// <summary>
    /// What an <see cref="IndexMetaEntry"/> read from an index stands for.
    /// </summary>
    public enum MetaEntryType
    {
        Entry,
        Header,
        Account,
        ListingStart,
        ListingEnd,
        NodeEnd,
        Footer,

        File = Entry,
        Directory = ListingStart,
        LogicalFile = Entry
    }

    /// <summary>
    /// State of an entry against the previous backup; stored as one byte in the index.
    /// </summary>
    public enum IndexEntryState : byte
    {
        None = 0,
        Unchanged = 1,
        Changed = 2,
        Added = 3,
        Deleted = 4,
        AddedMetaError = 5,
        ChangedMetaError = 6,
        Excluded = 8,
        Patched = 9,
        Obsolete = 10,
        Purged = 11,
        Unknown = 12,
        Reference = 13,
        ExtendedType = 14,
        Update = 15,
        UnknownUpdate = 16,
        DirectoryDeletedCache = 17,
        ClosedState = 18,
        IsPointReparse = 19,
        Active = 20,
        New = 21
    }

    /// <summary>
    /// The key an entry list of an <see cref="Index"/> is sorted by.
    /// </summary>
    public enum EntrySortKey
    {
        Unsorted,
        DataHash,
        PathHash
    }
}
