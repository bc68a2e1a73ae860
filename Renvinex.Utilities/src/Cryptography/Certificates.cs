using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.Cryptography
{
	/// <summary>
	/// Provides helper functions for X509 certificates.
	/// </summary>
	public static class Certificates
	{
		/// <summary>
		/// Converts a string subject to a subject object.
		/// </summary>
		/// <param name="subject">Certificate subject.</param>
		/// <returns>Returns the subject object.</returns>
		public static Subject ParseSubject(string subject)
		{
			// Fields must appear in exactly this order, E, CN, OU, O, L, S, C, each separated by
			// ", ". A subject that lacks any of them or orders them differently fails the match
			// and throws. The S field is stored as Province.
			var r = new Regex (@"E=(?<Email>.+?), CN=(?<CommonName>.+), OU=(?<OrganisationalUnit>.+?), O=(?<Organisation>.+), L=(?<City>.+), S=(?<State>.+), C=(?<Country>.+?)$",
				RegexOptions.Multiline|RegexOptions.Compiled|RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
			var m = r.Match(subject);

			Subject result;
			if (m.Success) {
				result = new Subject(
					m.Groups["CommonName"].Value,
					m.Groups["Country"].Value,
					m.Groups["State"].Value,
					m.Groups["City"].Value,
					m.Groups["Organisation"].Value,
					m.Groups["OrganisationalUnit"].Value,
					m.Groups["Email"].Value);
			} else {
				throw new Exception ("Could not parse certificate subject");
			}
			return result;
		}

		public static string ParseCommonName(string subject)
		{
			// The first CN= wins, and the value ends at the first comma or line end, so a common
			// name that itself contains a comma is cut short.
			var r = new Regex(@"CN=(?<CommonName>.+?)(?:$|,+)",
				RegexOptions.Multiline|RegexOptions.Compiled|RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
			var m = r.Match(subject);
			if (m.Success) {
				return m.Groups["CommonName"].Value;
			}

			throw new Exception ("Could not parse certificate subject");
		}

		public static string ParseOrganizationUnit(string subject)
		{
			// Same rule as ParseCommonName: the first OU= wins, and the value ends at the first
			// comma or line end.
			var r = new Regex(@"OU=(?<OrganizationUnit>.+?)(?:$|,+)",
				RegexOptions.Multiline|RegexOptions.Compiled|RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
			var m = r.Match(subject);
			if (m.Success) {
				return m.Groups["OrganizationUnit"].Value;
			}

			throw new Exception ("Could not parse certificate subject");
		}

		/// <summary>
		/// Checks if a certificate is signed with the provide issure certificate.
		/// </summary>
		/// <param name="cert">Certificate being checked.</param>
		/// <param name="issuer">The issure certificate to match.</param>
		/// <returns>Returns <b>true</b> if the certificate was signed by the issure.</returns>
		public static bool ValidateIssuer(X509Certificate2 cert, X509Certificate2 issuer)
		{
			// Revocation is not checked. The issuer goes into the extra store so the chain builder
			// can find it even when it is not installed in a system store.
			var chain = new X509Chain();
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
			chain.ChainPolicy.ExtraStore.Add(issuer);
			var built = chain.Build(cert);

			// True when the chain builds and the element directly above cert is the issuer.
			if (built && chain.ChainElements.Count > 1 && chain.ChainElements[1].Certificate.Thumbprint == issuer.Thumbprint) {
				return true;
			}

			chain.Reset();
			return false;
		}

	    /// <summary>
	    /// Return if two certificates share the same authority, using the AuthorityKeyIdentifier.
	    /// </summary>
	    /// <param name="thisCert">The issued certificate.</param>
	    /// <param name="otherCert">The certificate to compare with.</param>
	    /// <returns></returns>
	    public static bool IssuerMatches(this X509Certificate2 thisCert, X509Certificate2 otherCert)
	    {
	        try
	        {
	            var myExtension = thisCert.Extensions["2.5.29.35"];
	            if (myExtension == null)
	            {
	                return false;
	            }

	            var myAkc = new AuthorityKeyIdentifierExtension(myExtension);
	            var myAki = myAkc.Identifier;
	            if (myAki == null)
	            {
	                return false;
	            }

	            var otherExtension = otherCert.Extensions["2.5.29.35"];
	            if (otherExtension == null)
	            {
	                return false;
	            }

	            var otherAkc = new AuthorityKeyIdentifierExtension(otherExtension);
	            var otherAki = otherAkc.Identifier;
	            if (otherAki == null)
	            {
	                return false;
	            }

	            return myAki.ContentsEquals(otherAki);
	        }
	        catch (Exception ex)
	        {
                // Any failure while decoding either extension is written to the console and
                // treated as no match.
                Console.WriteLine(ex);
	            return false;
	        }
	    }

		/// <summary>
		/// Verifies that the certificate is still within its validity period.
		/// </summary>
		/// <param name="cert">Certificate to check.</param>
		/// <exception cref="CryptographicException">Certificate is out of its validity period.</exception>
		public static void CheckValidity(this X509Certificate2 cert)
		{
			// A null certificate passes without error.
			if (cert == null) {
				return;
			}

			var now = DateTime.Now;
			if (now < cert.NotBefore) {
				throw new CryptographicException("Certificate is not yet valid, NotBefore = " + cert.NotBefore);
			}
			if (cert.NotAfter < now) {
				throw new CryptographicException("Certificate is no longer valid, NotAfter = " + cert.NotAfter);
			}
		}

		/// <summary>
		/// This is a mutable value type, so setting a property on a copy leaves the original
		/// unchanged.
		/// </summary>
		public struct Subject
		{
			string city;
			string commonName;
			string country;
			string emailAddress;
			string organisation;
			string organisationalUnit;
			string province;

		    public Subject(string commonName, string country, string province, string city, string organisation, string organisationalUnit, string emailAddress)
			{
				this.commonName = commonName;
				this.country = country;
				this.province = province;
				this.city = city;
				this.organisation = organisation;
				this.organisationalUnit = organisationalUnit;
				this.emailAddress = emailAddress;
			}

			public string Country {
				get {
					return this.country;
				}
				set {
					this.country = value;
				}
			}
			public string CommonName {
				get {
					return this.commonName;
				}
				set {
					this.commonName = value;
				}
			}
			public string EmailAddress {
				get {
					return this.emailAddress;
				}
				set {
					this.emailAddress = value;
				}
			}
			public string City {
				get {
					return this.city;
				}
				set {
					this.city = value;
				}
			}
			public string Organisation {
				get {
					return this.organisation;
				}
				set {
					this.organisation = value;
				}
			}
			public string OrganisationalUnit {
				get {
					return this.organisationalUnit;
				}
				set {
					this.organisationalUnit = value;
				}
			}
			public string Province {
				get {
					return this.province;
				}
				set {
					this.province = value;
				}
			}

			/// <summary>
			/// Produces the slash-separated subject form used by OpenSSL. For example, CN "web/1"
			/// and O "Ops" give "/CN=web-1/O=Ops". Null or empty fields are left out.
			/// </summary>
			public override string ToString()
			{
				var subjParam = new StringBuilder(256);

				AddSubjectParameter("CN"           , CommonName           , subjParam);
				AddSubjectParameter("C"            , Country              , subjParam);
				AddSubjectParameter("ST"           , Province             , subjParam);
				AddSubjectParameter("L"            , City                 , subjParam);
				AddSubjectParameter("O"            , Organisation         , subjParam);
				AddSubjectParameter("OU"           , OrganisationalUnit   , subjParam);
				AddSubjectParameter("emailAddress" , EmailAddress         , subjParam);

				return subjParam.ToString();
			}

			private static void AddSubjectParameter(string name, string value, StringBuilder subjParam)
			{
				if (!string.IsNullOrEmpty(value)) {
					subjParam.Append('/');
					subjParam.Append(name);
					subjParam.Append('=');
					// A '/' inside a value would start a new field, so it becomes '-', and so does
					// '"'.
					subjParam.Append(value.Replace('/','-').Replace('"','-'));
				}
			}
	    }

        private static readonly Asn1Processor.Oid oidInstance = new Asn1Processor.Oid();

        /// <summary>
        /// Generates a certificate signing request.
        /// </summary>
        /// <param name="keyPair">Public/Private key to use for the CSR.</param>
        /// <param name="subject">Subject of the CSR.</param>
        /// <param name="output">Stream with the CSR in PEM format.</param>
        public static void GenerateCsr(RSACryptoServiceProvider keyPair, Subject subject, Stream output)
        {
            // Builds a PKCS#10 request. certObj is the outer SEQUENCE of request info, signature
            // algorithm and signature, added in that order.
            var certObj = new Asn1Processor.Asn1Node {Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Sequence};
            var certInfoObj = new Asn1Processor.Asn1Node {Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Sequence};
            certObj.AddChild(certInfoObj);

            // Request version 0.
            var versionObj = new Asn1Processor.Asn1Node {Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Integer, Data = new byte[] {0x00}};
            certInfoObj.AddChild(versionObj);

            // SubjectObj
            var subjectObj = new Asn1Processor.Asn1Node
            {
                Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Sequence
            };
            certInfoObj.AddChild(subjectObj);

            // Each attribute gets its own SET, one relative distinguished name per field. Empty
            // fields are skipped, so an all-empty subject yields an empty name.
            AddSubjectString(subjectObj, "2.5.4.3", subject.CommonName);
            AddSubjectString(subjectObj, "2.5.4.11", subject.OrganisationalUnit);
            AddSubjectString(subjectObj, "2.5.4.7", subject.City);
            AddSubjectString(subjectObj, "2.5.4.6", subject.Country);
            AddSubjectString(subjectObj, "2.5.4.8", subject.Province);
            AddSubjectString(subjectObj, "2.5.4.10", subject.Organisation);
            AddSubjectString(subjectObj, "1.2.840.113549.1.9.1", subject.EmailAddress);

            var keyInfoObj = new Asn1Processor.Asn1Node
            {
                Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Sequence
            };
            // AddString appends the rsaEncryption identifier with NULL parameters to keyInfoObj
            // and returns keyInfoObj itself. This adds the public key info with the algorithm
            // first and the bit string after it.
            certInfoObj.AddChild(AddString(keyInfoObj, "1.2.840.113549.1.1.1", null));

            var pubkeyObj = new Asn1Processor.Asn1Node {Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Bitstring};
            keyInfoObj.AddChild(pubkeyObj);

            var pubkeyBytesObj = new Asn1Processor.Asn1Node
            {
                Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Sequence
            };
            pubkeyObj.AddChild(pubkeyBytesObj);

            // Only public parameters are exported. The modulus and exponent form the RSA public
            // key sequence.
            var keyValue = keyPair.ExportParameters(false);
            pubkeyBytesObj.AddChild(new Asn1Processor.Asn1Node {Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Integer, Data = keyValue.Modulus});
            pubkeyBytesObj.AddChild(new Asn1Processor.Asn1Node {Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Integer, Data = keyValue.Exponent});

            // Attributes
            certInfoObj.AddChild(new Asn1Processor.Asn1Node
            {
                Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.OptionContextArray0
            });

            byte[] signature;
            using (var tempStream = new MemoryStream(1024))
            {
                // The signature covers the encoded request info only, so every child of
                // certInfoObj must be added before this point.
                certInfoObj.SaveData(tempStream);
                // GetBuffer returns the whole backing array, which is usually longer than the
                // data, so Length bounds the signed bytes. SHA-1 here must agree with the
                // algorithm identifier added below.
                signature = keyPair.SignData(tempStream.GetBuffer(), 0, (int) tempStream.Length, new SHA1CryptoServiceProvider());
            }

            // 1.2.840.113549.1.1.5 is SHA-1 with RSA. The returned node is certObj itself and is
            // not needed. This must be added after the request info and before the signature.
            AddString(certObj, "1.2.840.113549.1.1.5", null);

            certObj.AddChild(new Asn1Processor.Asn1Node
            {
                Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Bitstring,
                Data = signature
            });

            // The writer is flushed but not disposed, so output stays open for the caller.
            var writer = new StreamWriter(output);
            writer.WriteLine("-----BEGIN CERTIFICATE REQUEST-----");

            using (var tempStream = new MemoryStream(1024))
            {
                certObj.SaveData(tempStream);
                // InsertLineBreaks wraps the Base64 text every 76 characters.
                var base64 = Convert.ToBase64String(tempStream.GetBuffer(), 0, (int) tempStream.Length, Base64FormattingOptions.InsertLineBreaks);
                writer.WriteLine(base64);
            }

            writer.WriteLine("-----END CERTIFICATE REQUEST-----");
            writer.Flush();
        }

        private static void AddSubjectString(Asn1Processor.IAsn1Node parent, string oid,  string value)
        {
            if(!string.IsNullOrEmpty(value))
                parent.AddChild(AddString(new Asn1Processor.Asn1Node {Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Set}, oid, value));
        }

        /// <summary>
        /// Appends a SEQUENCE of OID and value to parent and returns parent, not the new SEQUENCE.
        /// A null value is written as ASN.1 NULL, as used for algorithm parameters; any other value
        /// is written as a PrintableString.
        /// </summary>
        private static Asn1Processor.Asn1Node AddString(Asn1Processor.Asn1Node parent, string name, string value)
        {
            var set = new Asn1Processor.Asn1Node {Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Sequence};
            parent.AddChild(set);

            var oid = new Asn1Processor.Asn1Node
            {
                Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Oid,
                Data = oidInstance.Encode(name)
            };
            set.AddChild(oid);

            var oidValue = new Asn1Processor.Asn1Node();
            if (value == null)
            {
                oidValue.Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.Null;
            }
            else
            {
                oidValue.Tag = (byte) Asn1Processor.Asn1Node.Asn1Types.PrintString;
                // ASCII encoding turns every non-ASCII character into '?'.
                oidValue.Data = Encoding.ASCII.GetBytes(value);
            }
            set.AddChild(oidValue);

            return parent;
        }

        /// <summary>
        /// Return if the public key of one certificate si the same as that of another.
        /// </summary>
        /// <param name="thisCert">This certificate</param>
        /// <param name="otherCert">The other certificate.</param>
        /// <returns></returns>
        public static bool PublicKeyMatches(this X509Certificate2 thisCert, X509Certificate2 otherCert)
        {
            // Compares the exported modulus and exponent, so two certificates sharing a key pair
            // match even if everything else differs.
            var thisPk = thisCert.PublicKey.Key.ToXmlString(false);
            var otherPk = otherCert.PublicKey.Key.ToXmlString(false);

            return thisPk.Equals(otherPk);
        }

        /// <summary>
        /// Encrypt the provided byte array using the certificate's public key.
        /// </summary>
        /// <param name="cert">The cert to use.</param>
        /// <param name="plainText">The bytes to encrypt.</param>
        /// <returns></returns>
        public static byte[] EncryptWithPublicKey(this X509Certificate2 cert, byte[] plainText)
        {
            var key = cert.GetRSAPublicKey();
            // OAEP with SHA-1 limits input to the key size in bytes minus 42, for example 214
            // bytes for a 2048-bit key. Longer input throws.
            return key.Encrypt(plainText, RSAEncryptionPadding.OaepSHA1);
        }

        /// <summary>
        /// Encrypt the provided string using the certificate's public key.
        /// </summary>
        /// <param name="cert">The cert to use.</param>
        /// <param name="plainText">The string to encrypt.</param>
        /// <returns></returns>
        public static byte[] EncryptWithPublicKey(this X509Certificate2 cert, string plainText)
        {
            return EncryptWithPublicKey(cert, plainText.ToUtf8());
        }

        /// <summary>
        /// Decrypt the provided bytes using the certificates public key.
        /// </summary>
        /// <param name="cert">The cert to use.</param>
        /// <param name="cipherText">The bytes to decrypt.</param>
        /// <returns></returns>
        public static byte[] DecryptWithPublicKey(this X509Certificate2 cert, byte[] cipherText)
        {
            var key = (RSACryptoServiceProvider)cert.PublicKey.Key;
            return key.Decrypt(cipherText, true);
        }

        /// <summary>
        /// Decrypt the provided bytes using the certificates public key.
        /// </summary>
        /// <param name="cert">The cert to use.</param>
        /// <param name="cipherText">The string to decrypt.</param>
        /// <returns></returns>
        public static byte[] DecryptWithPublicKey(this X509Certificate2 cert, string cipherText)
        {
            return cert.DecryptWithPublicKey(cipherText.ToUtf8());
        }

        /// <summary>
        /// Return if the private key of one certificate si the same as that of another.
        /// </summary>
        /// <param name="thisCert">This certificate</param>
        /// <param name="otherCert">The other certificate.</param>
        /// <returns></returns>
        public static bool PrivateKeyMatches(this X509Certificate2 thisCert, X509Certificate2 otherCert)
        {
            var thisPk = thisCert.PrivateKey.ToXmlString(true);
            var otherPk = otherCert.PrivateKey.ToXmlString(true);

            return thisPk.Equals(otherPk);
        }

        public static byte[] EncryptWithPrivateKey(this X509Certificate2 cert, byte[] plainText)
        {
            if (!cert.HasPrivateKey) {
                throw new ArgumentException("The provided certificate does not contain a private key", nameof(cert));
            }

            var key = cert.GetRSAPrivateKey();
            return key.Encrypt(plainText, RSAEncryptionPadding.OaepSHA1);
        }

        public static byte[] EncryptWithPrivateKey(this X509Certificate2 cert, string plainText)
        {
            return cert.EncryptWithPrivateKey(plainText.ToUtf8());
        }

        public static byte[] DecryptWithPrivateKey(this X509Certificate2 cert, byte[] plainText)
        {
            if (!cert.HasPrivateKey) {
                throw new ArgumentException("The provided certificate does not contain a private key", nameof(cert));
            }

            var key = cert.GetRSAPrivateKey();
            // Expects OAEP padding, matching EncryptWithPublicKey.
            return key.Decrypt(plainText, RSAEncryptionPadding.OaepSHA1);
        }

        /// <summary>
        /// Return the private key of a certificate in binary form.
        /// </summary>
        /// <param name="cert">The certificate to get the private key for.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static byte[] GetPrivateKey(this X509Certificate2 cert)
        {
            if (!cert.HasPrivateKey) {
                throw new ArgumentException("The provided certificate does not contain a private key", nameof(cert));
            }

            var key = new RSACryptoServiceProvider();
            // Export needs a key marked exportable. The blob includes the private parameters.
            key.ImportParameters(cert.GetRSAPrivateKey().ExportParameters(true));
            return key.ExportCspBlob(true);
        }

        public static byte[] DecryptWithPrivateKey(this X509Certificate2 cert, string plainText)
        {
            return cert.DecryptWithPrivateKey(plainText.ToUtf8());
        }

        /// <summary>
        /// Verifies the content against the signature using the provided key.
        /// </summary>
        /// <param name="contentFile">The full path to the content file.</param>
        /// <param name="signatureFile">The full path to the signature file.</param>
        /// <param name="keyFile">The full path to the key file.</param>
        /// <param name="trustedList">Optional list of trusted certs.</param>
        /// <returns>Returns <b>true</b> if the signature could be verified. <b>False</b> otherwise.</returns>
        public static bool VerifySignature(string contentFile, string signatureFile, string keyFile, List<string> trustedList = null)
        {
            // Existence is checked up front so that a missing file is reported as an
            // ArgumentException naming that parameter, rather than being wrapped below.
            if (!File.Exists(contentFile)) {
                throw new ArgumentException($"The content file {contentFile}  does not exist", nameof(contentFile));
            }
            if (!File.Exists(signatureFile)) {
                throw new ArgumentException($"The signature file {signatureFile} does not exist", nameof(signatureFile));
            }
            if (!File.Exists(keyFile)) {
                throw new ArgumentException($"The key file {keyFile} does not exist", nameof(keyFile));
            }

            var content = File.ReadAllBytes(contentFile);
            var signature = File.ReadAllBytes(signatureFile);
            var key = File.ReadAllBytes(keyFile);

            // Every exception, including the untrusted-certificate one, becomes a
            // SecurityException carrying only the message. A signature that simply does not match
            // still returns false.
            try {
                return Certificates.VerifySignature(content, signature, key, trustedList);
            } catch (Exception e) {
                throw new System.Security.SecurityException($"Could not verify the content of {contentFile}: {e.Message}");
            }
        }

        /// <summary>
        /// Verifies a digital signature.
        /// </summary>
        /// <remarks>
        /// The public key used to verify the signature is embedded in the certificate. If a list of trusted certificates is provided, the thumbprint of the certificate
        /// that signed the content must be part of the list otherwise the verification will fail.
        /// </remarks>
        /// <param name="content">The bytes that were signed.</param>
        /// <param name="signature">The computed signature.</param>
        /// <param name="cert">The base64-encoded DER certificate, not a PEM file.</param>
        /// <param name="trustedList">Optional list of trusted certs. If <b>null</b>, no check is performed.</param>
        /// <returns>Returns <b>true</b> if the signature checks out. <b>False</b> otherwise.</returns>
        /// <exception cref="ArgumentNullException">The cert is empty.</exception>
        /// <exception cref="System.Security.SecurityException">The certificate is not trusted.</exception>
        public static bool VerifySignature(byte[] content, byte[] signature, byte[] cert, List<string> trustedList = null)
        {
            // cert holds raw certificate bytes; PEM text is not expected.
            var c = new X509Certificate2(cert);
            // A null list skips the trust check, but an empty list rejects every certificate.
            // Thumbprint is upper-case hex without spaces and Contains compares exactly, so list
            // entries must use that same form.
            if (trustedList != null && !trustedList.Contains(c.Thumbprint)) {
                throw new System.Security.SecurityException("The certificate is not trusted.");
            }

            var rsa = (RSA)c.PublicKey.Key;
            byte[] hash = content.ToSHA256Hash();
            // The signature must be RSA PKCS#1 v1.5 over the SHA-256 digest of content.
            var result = rsa.VerifyHash(hash, signature, HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);

            return result;
        }
	}
}
