/*
 * Verifies an RSA signature over the SHA-256 hash of some content, and accepts the signer's
 * certificate only if its thumbprint is on the trusted list. The public key of each accepted
 * certificate is cached by the certificate bytes, so repeat calls with the same bytes skip parsing
 * and the trust check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;

namespace Garmevan.StoragePlatform.Common.BackupAgent;

public class BomCertificateStore{

    /// <summary>
    /// Keys are compared by content through ByteArrayComparer, not by array reference, and an entry
    /// exists only after its certificate has passed the thumbprint check.
    /// </summary>
    private readonly ConcurrentDictionary<byte[], RSACryptoServiceProvider> trustedPublicKeys = new ConcurrentDictionary<byte[], RSACryptoServiceProvider>(ByteArrayComparer.Instance);
    private readonly List<string>                                           trustedCertThumbprints = new();

    public static readonly string[] DefaultTrustedThumbprints = { "50744382f1d6e54f4d188638a9bf5983c38ab6ed" };

    private static readonly string sha256Oid = CryptoConfig.MapNameToOID("SHA256");

    public BomCertificateStore() : this(DefaultTrustedThumbprints){}

    public BomCertificateStore(IEnumerable<string> trustedThumbprints){
        // Lowercased so that the ordinal comparison in VerifySignature matches thumbprints
        // whatever the case of their hex letters.
        trustedCertThumbprints.AddRange(trustedThumbprints.Select(thumbprint => thumbprint.ToLowerInvariant()));
    }

    public bool VerifySignature(byte[] certificate, byte[] signature, byte[] content){

        if(!trustedPublicKeys.TryGetValue(certificate, out var publicKey)){

            var x509Certificate = new X509Certificate2(certificate);

            string strippedThumbprint = x509Certificate.Thumbprint?.ToLowerInvariant();
            // An untrusted certificate throws SecurityException rather than returning false.
            if(strippedThumbprint == null || !trustedCertThumbprints.Exists(trusted => strippedThumbprint.Equals(trusted, StringComparison.Ordinal))){
                throw new SecurityException("The certificate is not trusted");
            }

            publicKey = (RSACryptoServiceProvider)x509Certificate.PublicKey.Key;
            trustedPublicKeys.TryAdd(certificate, publicKey);
        }
        var hash = content.ToSHA256Hash();
        return publicKey.VerifyHash(hash, sha256Oid, signature);
    }

}
