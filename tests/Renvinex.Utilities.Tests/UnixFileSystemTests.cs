/*
 * Exercises the Unix implementation of the common file-system abstraction inside a temporary root
 * that is unique to each test. Every test returns at once on Windows, so its checks only run on
 * other platforms. A test builds a small tree under the root and then checks hard links and their
 * counts, per-file ids, recursive and filtered listings, attributes, renaming and deleting files
 * that are still open, and share-mode locking. Dispose resets every file's attributes and then
 * deletes the whole root.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.FileSystem.Unix;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class UnixFileSystemTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own GUID-named root.
        /// Nothing creates the folder here: each test makes it, either directly or through fs calls
        /// that create missing parents.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ufs-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs after every test, including the ones that returned early on Windows. In that case
        /// the root was never created, so nothing is deleted.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Clears any attribute a test left behind, such as the ReadOnly flag set
                    // during the hard-link test, before the recursive delete.
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void HardLinksListingAndAttributes()
        {
            // Returning passes the test on Windows rather than skipping it.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            CommonFileSystem fs = Storage.FileSystem;
            // On a non-Windows platform the shared Storage.FileSystem is expected to resolve to
            // the Unix implementation.
            Assert.IsType<UnixFileSystem>(fs);

            string data = Path.Combine(root, "data");
            string sub = Path.Combine(data, "sub");
            // Creating sub also creates its parent data folder, which a.dat is then written into.
            fs.CreateDirectory(sub);
            string file = Path.Combine(data, "a.dat");
            using (var stream = file.CreateFile())
            {
                // 1234 zero bytes; this is the size later read back through the link.
                stream.Write(new byte[1234], 0, 1234);
            }
            // The dot-prefixed name is what the Hidden assertion below depends on.
            File.WriteAllText(Path.Combine(sub, ".hidden"), "x");

            // Hard links
            string link = Path.Combine(sub, "a.link");
            Assert.True(fs.CreateHardLink(file, link));
            // The original name plus the new link give a count of 2.
            Assert.Equal(2u, fs.GetHardLinkRefCount(file));
            // The same id for both names of one file and a different id for another file on the
            // same volume, so the value identifies the file and not only the volume.
            Assert.Equal(fs.GetUniqueVolumeId(file), fs.GetUniqueVolumeId(link));
            Assert.NotEqual(fs.GetUniqueVolumeId(file), fs.GetUniqueVolumeId(Path.Combine(sub, ".hidden")));

            // Listing
            var files = fs.GetEntries(data, ReturnDirectories.Never, SearchOption.AllDirectories).Select(e => e.Name).OrderBy(n => n).ToArray();
            // Never returns only files, from every level; the link in sub is listed under its own
            // name. The listing is sorted because enumeration order is not fixed.
            Assert.Equal(new[] { ".hidden", "a.dat", "a.link" }, files);
            var directories = fs.GetEntries(data, ReturnDirectories.Only, SearchOption.AllDirectories).Select(e => e.Name).ToArray();
            // Only returns directories; there is a single one, so no sort is needed.
            Assert.Equal(new[] { "sub" }, directories);
            var top = fs.GetEntries(data, ReturnDirectories.BeforeChildren).Select(e => e.Name).OrderBy(n => n).ToArray();
            // With no SearchOption the listing covers the top level only: a.dat and sub, but not
            // the files inside sub.
            Assert.Equal(new[] { "a.dat", "sub" }, top);

            // Attributes
            FileInformation entry = fs.GetEntry(link);
            // The link reports the 1234 bytes written through the other name because both names
            // share one file.
            Assert.Equal(1234, entry.Size);
            Assert.False(entry.IsDirectory);
            Assert.True(fs.GetEntry(sub).IsDirectory);
            Assert.True((fs.GetEntry(Path.Combine(sub, ".hidden")).Attributes & FileAttributes.Hidden) != 0);
            fs.SetFileAttributes(file, FileAttributes.ReadOnly);
            Assert.True((fs.GetEntry(file).Attributes & FileAttributes.ReadOnly) != 0);

            // A link into a folder that is not there yet makes the folder
            Assert.True(fs.CreateHardLink(file, Path.Combine(root, "export", "day", "a.link")));
            Assert.Equal(3u, fs.GetHardLinkRefCount(file));

            // Renaming and deleting files that are open
            string renamed = Path.Combine(data, "b.dat");
            // FileShare.Delete is what allows the file to be renamed and deleted while this handle
            // is open.
            using (var stream = fs.OpenFile(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, FileOptions.None, false, 4096))
            {
                // Clears the ReadOnly flag set above before the file is renamed and written.
                fs.SetFileAttributes(file, FileAttributes.Normal);
                fs.RenameOpenFile(stream.SafeFileHandle, file, renamed);
                stream.Seek(0, SeekOrigin.End);
                // Appending through the handle after the rename grows the file under its new name:
                // 1234 + 1 = 1235.
                stream.WriteByte(1);
                stream.Flush();
                Assert.False(fs.FileExists(file));
                Assert.Equal(1235, fs.GetEntry(renamed).Size);
                fs.DeleteOpenFileOnClose(stream.SafeFileHandle, renamed);
                // The name disappears while the stream is still open; the handle itself stays
                // usable until it is disposed.
                Assert.False(fs.Exists(renamed));
            }

            // Deleting the contents leaves the folder
            fs.DeleteDirectoryContents(data);
            Assert.True(fs.DirectoryExists(data));
            Assert.Empty(fs.GetEntries(data, ReturnDirectories.BeforeChildren, SearchOption.AllDirectories));
        }

        /// <summary>
        /// Renaming onto an existing name throws IOException and leaves the target's content as it
        /// was when replace is false. With replace true, the same handle overwrites the target.
        /// </summary>
        [Fact]
        public void RenamingAnOpenFileKeepsAnExistingTargetUnlessAskedToReplaceIt()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            // As a failed console task file is moved to the completed folder without replacing.
            CommonFileSystem fs = Storage.FileSystem;
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "1.Backup");
            string completed = Path.Combine(root, "1.Backup.done");
            File.WriteAllText(file, "new");
            File.WriteAllText(completed, "old");
            using (var stream = fs.OpenFile(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, FileOptions.None, false, 4096))
            {
                Assert.Throws<IOException>(() => fs.RenameOpenFile(stream.SafeFileHandle, file, completed, false));
                Assert.Equal("old", File.ReadAllText(completed));
                // The stream was opened sharing only Read, yet the rename through its own handle
                // succeeds.
                fs.RenameOpenFile(stream.SafeFileHandle, file, completed, true);
            }

            Assert.Equal("new", File.ReadAllText(completed));
        }

        /// <summary>
        /// The predicate filters files and also decides which folders are entered. Folders are
        /// still not returned because of ReturnDirectories.Never.
        /// </summary>
        [Fact]
        public void ListingKeepsOnlyWhatThePredicateAccepts()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            // As the housekeeper lists old log files: a rejected folder is not descended into.
            CommonFileSystem fs = Storage.FileSystem;
            fs.CreateDirectory(Path.Combine(root, "kept"));
            fs.CreateDirectory(Path.Combine(root, "skipped"));
            foreach (string file in new[] { "a.log", "a.txt", Path.Combine("kept", "b.log"), Path.Combine("skipped", "c.log") })
            {
                File.WriteAllText(Path.Combine(root, file), "x");
            }

            // a.txt fails the .log test, and c.log is never seen because "skipped" is rejected.
            // b.log is found because "kept" is accepted.
            var listed = fs.GetEntries(root, ReturnDirectories.Never, SearchOption.AllDirectories, e => e.IsDirectory ? e.Name != "skipped" : e.Name.EndsWith(".log"))
                .Select(e => e.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "a.log", "b.log" }, listed);
        }

        /// <summary>
        /// Emulates Windows share modes on Unix. A holder with ReadWrite access that shares only
        /// Read blocks a second writer. It also blocks a reader that does not itself share Write,
        /// but it admits a reader that shares ReadWrite.
        /// </summary>
        [Fact]
        public void FileHeldForWritingSharedForReadingRefusesASecondWriterUntilClosed()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            // As the task queue holds a task file while the task runs.
            CommonFileSystem fs = Storage.FileSystem;
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "1.Backup");
            File.WriteAllText(file, "Account=a");
            using (fs.OpenFile(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, FileOptions.None, false, 4096))
            {
                Assert.Throws<IOException>(() => fs.OpenFile(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, FileOptions.None, false, 4096));
                // Fails even though it only reads, because its FileShare.Read would not allow the
                // existing writer.
                Assert.Throws<IOException>(() => fs.OpenFile(file, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None, false, 4096));
                using (fs.OpenFile(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.None, false, 4096))
                {
                }
            }

            // Once the first handle is closed, the same writer open succeeds again.
            using (fs.OpenFile(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, FileOptions.None, false, 4096))
            {
            }
        }
    }
}
