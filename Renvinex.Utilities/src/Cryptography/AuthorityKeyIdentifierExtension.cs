using System.Security.Cryptography.X509Certificates;

namespace Renvinex.Utilities.Cryptography
{
    /// <summary>
    /// Reads the key identifier of a certificate's Authority Key Identifier extension (2.5.29.35).
    /// </summary>
    public class AuthorityKeyIdentifierExtension
    {
        public AuthorityKeyIdentifierExtension(X509Extension extension)
        {
            var decoded = new X509AuthorityKeyIdentifierExtension(extension.RawData, extension.Critical);
            Identifier = decoded.KeyIdentifier?.ToArray();
        }

        /// <summary>The key identifier, or null when the extension names none.</summary>
        public byte[] Identifier { get; }
    }
}
