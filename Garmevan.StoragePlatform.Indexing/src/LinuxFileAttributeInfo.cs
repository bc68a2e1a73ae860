using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// Represents Linux file attributes and extended attributes.
    /// </summary>
    public class LinuxFileAttributeInfo
    {
        /// <summary>
        /// Gets the attributes flags.
        /// </summary>
        public uint Attributes { get; }

        /// <summary>
        /// Gets key-value pairs for the extra file attributes.
        /// </summary>
        public IDictionary<string, string> ExtendedAttributes { get; }

        /// <summary>
        /// Initializes an instance of the <see cref="LinuxFileAttributeInfo"/> class.
        /// </summary>
        /// <param name="attributes">The file attribute flags.</param>
        /// <param name="extendedAttributes">Key value pairs of extended file attributes.</param>
        public LinuxFileAttributeInfo(uint attributes, IDictionary<string, string> extendedAttributes)
        {
            Attributes = attributes;
            ExtendedAttributes = extendedAttributes;
        }
    }
}
