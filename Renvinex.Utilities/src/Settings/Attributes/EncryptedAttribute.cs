using System;


namespace Renvinex.Utilities.Settings.Attributes
{
    /// <summary>
    /// Selects that this class property will be encrypted.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class EncryptedAttribute : Attribute
    {
        /// <summary>
        /// Indicate that the property should be encrypted.
        /// </summary>
        public EncryptedAttribute() : this( null )
        {
        }

        /// <summary>
        /// Indicate that the property should be encrypted.
        /// </summary>
        /// <param name="key">The key to use for encryption.</param>
        public EncryptedAttribute( string key )
        {
            Key = key;
        }

        /// <summary>
        /// The key to use for encryption.
        /// </summary>
        public string Key { get; set; }
    }
}
