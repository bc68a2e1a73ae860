using System;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// CNG Crypto Provider Factory based of the default factory, but uses the improved RSA CNG providers
    /// for signature verification.
    /// </summary>
    public class CngCryptoProviderFactory : ICryptoProvider
    {
        /// <summary>
        /// Claims only RS256 with exactly two arguments, an RsaSecurityKey whose KeySize is 2056
        /// and a second argument of false; anything else gets false.
        /// </summary>
        public bool IsSupportedAlgorithm(string algorithm, params object[] args)
        {
            if (algorithm == SecurityAlgorithms.RsaSha256 && args.Length == 2)
            {
                if (args[0] is RsaSecurityKey key && key.KeySize == 2056 && args[1] is bool boolean && boolean == false)
                    return true;

                // Keys with an RSA Parameters of RSAParameterKeySize less than 2056 should use the default RSA
                // provider, because the CNG provider has a bug in this case which causes a BadLengthOfSignature error.
                // https://github.com/AzureAD/azure-activedirectory-identitymodel-extensions-for-dotnet/issues/1011
            }

            return false;
        }

        public object Create(string algorithm, params object[] args)
        {
            // The cast relies on IsSupportedAlgorithm having already checked that args[0] is an
            // RsaSecurityKey.
            return new CngSignatureProvider((RsaSecurityKey) args[0], algorithm);
        }

        public void Release(object cryptoInstance)
        {
            if (cryptoInstance is IDisposable disposableObject)
                disposableObject.Dispose();
        }

        private class CngSignatureProvider : SignatureProvider
        {
            private readonly RSACng _rsaCng;

            public CngSignatureProvider(RsaSecurityKey key, string algorithm)
                : base(key, algorithm)
            {
                _rsaCng = new RSACng();
                _rsaCng.ImportParameters(key.Parameters);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    _rsaCng.Dispose();
            }

            /// <summary>
            /// Signing always throws; this provider only verifies.
            /// </summary>
            public override byte[] Sign(byte[] input)
            {
                throw new NotSupportedException("Signing is not supported by this provider.");
            }

            /// <summary>
            /// Hashes the input with SHA-256 and checks the signature over that hash with PKCS#1
            /// v1.5 padding, as RS256 requires.
            /// </summary>
            public override bool Verify(byte[] input, byte[] signature)
            {
                byte[] hash;
                using (var sha256 = SHA256.Create())
                    hash = sha256.ComputeHash(input);

                return _rsaCng.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
