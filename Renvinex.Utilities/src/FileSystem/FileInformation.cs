/*
 * Holds one file or directory entry as a serializable, mutable record of name, parent folder,
 * size, UTC times and attributes, and derives its directory status and full path from those
 * fields.
 */
#region Namespaces

using System;
using System.IO;

#endregion Namespaces

namespace Renvinex.Utilities.FileSystem
{
    [Serializable]
    public class FileInformation
    {
        #region Public Properties

        public string Name { get; set; }

        public string ParentFolder { get; set; }

        public long Size { get; set; }

        public DateTime CreationTimeUtc { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public FileAttributes Attributes { get; set; }

        /// <summary>
        /// True whenever the Directory bit is set, even when other attribute flags are set with it.
        /// </summary>
        public bool IsDirectory => (this.Attributes & FileAttributes.Directory) != 0;

        /// <summary>
        /// Rebuilt on every read with Path.Combine, which throws if ParentFolder or Name is null.
        /// </summary>
        public string FullPath => Path.Combine(this.ParentFolder, this.Name);

        #endregion Public Properties

        #region Public Methods and Operators

        public bool ExtensionIs(string extension)
        {
            return this.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            string parent = ParentFolder ?? "<null>";
            string name = Name ?? "<null>";
            // Null parts print as "<null>", so incomplete entries can still be logged.
            return $"{parent}\\{name}, Size = {Size}, Created = {CreationTimeUtc}, Modified = {LastWriteTimeUtc}, Attributes = {Attributes}";
        }

        #endregion Public Methods and Operators
    }
}
