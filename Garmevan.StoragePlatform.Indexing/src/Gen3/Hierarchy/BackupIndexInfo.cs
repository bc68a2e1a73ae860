/*
 * Bundles a backup layout, an open index stream and that index's meta entry into one read-only
 * object; the constructor sets all three once.
 */
using System.IO;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    internal class BackupIndexInfo
    {
        public BackupIndexInfo(BackupLayout backupLayout, Stream indexStream, IndexMetaEntry metaEntry)
        {
            BackupLayout = backupLayout;
            IndexStream = indexStream;
            MetaEntry = metaEntry;
        }

        public BackupLayout BackupLayout { get; }
        public Stream IndexStream { get; }
        public IndexMetaEntry MetaEntry { get; }
    }
}
