namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// Kind of a folder at the top of a backup: in the conversion tree and in restore listings.
    /// </summary>
    public enum DirectoryType
    {
        Normal,
        Drive,
        Plugins,
        Unc
    }
}
