/*
 * Holds a FileEntry together with the relative path it was selected under.
 */
namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    public class SelectedFileEntry
    {
        public string RelativePath { get; set; }
        public FileEntry Entry { get; set; }
    }
}
