/*
 * Checks the encryption, hashing and key-table helpers. Encryptor and Decryptor map four kind
 * labels to an AES or Blowfish CBC stream, built through either the OpenSSL-named or the managed
 * types, and Decrypt reads a decryptor to the end. The tests cover round trips, empty input and
 * wrong keys, Blowfish position and seek handling, the key table's limit, agreement between the
 * two Blowfish implementations, certificate RSA helpers, and known CRC and hash values.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.Blowfish;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.Strings;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class CryptographyTests
    {
        /// <summary>
        /// Returns a writing stream that encrypts into output. An unknown label throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static Stream Encryptor(string kind, byte[] key, Stream output)
        {
            switch (kind)
            {
                case "openssl-aes": return output.EncryptWithAesCBC(key, true);
                case "managed-aes": return new AesStream(key, CryptoStreamMode.Write, CipherMode.CBC, output, true);
                case "openssl-blowfish": return new EvpCipherStream(new EvpBlowfish(CipherMode.CBC), key, CryptoStreamMode.Write, output, true);
                case "managed-blowfish": return output.EncryptWithBlowfishCBC(key, true);
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Reading counterpart of Encryptor for the same labels.
        /// </summary>
        private static Stream Decryptor(string kind, byte[] key, Stream input)
        {
            switch (kind)
            {
                case "openssl-aes": return input.DecryptWithAesCBC(key, true);
                case "managed-aes": return new AesStream(key, CryptoStreamMode.Read, CipherMode.CBC, input, true);
                case "openssl-blowfish": return new EvpCipherStream(new EvpBlowfish(CipherMode.CBC), key, CryptoStreamMode.Read, input, true);
                case "managed-blowfish": return input.DecryptWithBlowfishCBC(key, true);
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        private static byte[] Decrypt(string kind, byte[] key, byte[] cipherText)
        {
            using (var input = new MemoryStream(cipherText))
            using (var decryptor = Decryptor(kind, key, input))
            using (var result = new MemoryStream())
            {
                // Read to the end (these streams know their length only once it is set).
                var buffer = new byte[8192];
                int read;
                // Stops only when Read returns 0.
                while ((read = decryptor.Read(buffer, 0, buffer.Length)) > 0)
                {
                    result.Write(buffer, 0, read);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// AES takes a 32-byte key. Blowfish takes 56 bytes, its largest key size.
        /// </summary>
        [Theory]
        [InlineData("openssl-aes", 32)]
        [InlineData("managed-aes", 32)]
        [InlineData("openssl-blowfish", 56)]
        [InlineData("managed-blowfish", 56)]
        public void StreamRoundTripsAndWrongKeyDoesNot(string kind, int keyLength)
        {
            byte[] key = new byte[keyLength].FillWithRandomData();
            // 100003 bytes leave 3 over a multiple of both 8 and 16, so the final block needs
            // padding.
            byte[] input = CompressionTests.SampleData(100003);
            var encrypted = new MemoryStream();
            using (var encryptor = Encryptor(kind, key, encrypted))
            {
                // Two writes split at 5000. That is a whole number of 8-byte Blowfish blocks but
                // falls 8 bytes into a 16-byte AES block.
                encryptor.Write(input, 0, 5000);
                encryptor.Write(input, 5000, input.Length - 5000);
            }

            byte[] cipherText = encrypted.ToArray();
            // Padding can only add bytes, never remove them.
            Assert.True(cipherText.Length >= input.Length);
            // Compares the plaintext with the last input.Length bytes of the cipher text, so a
            // stream that copied its input would fail.
            Assert.NotEqual(input, cipherText.AsSpan(cipherText.Length - input.Length).ToArray());
            Assert.Equal(input, Decrypt(kind, key, cipherText));

            // Nothing written still makes a stream that decrypts, to nothing.
            var empty = new MemoryStream();
            // Disposing an unused encryptor must still write a stream that decrypts to zero bytes.
            using (Encryptor(kind, key, empty))
            {
            }
            Assert.Empty(Decrypt(kind, key, empty.ToArray()));

            byte[] wrongKey = new byte[keyLength].FillWithRandomData();
            byte[] wrong = null;
            try
            {
                // A wrong key either throws on bad padding, leaving wrong null, or yields
                // different bytes. Either way it cannot equal the input.
                wrong = Decrypt(kind, wrongKey, cipherText);
            }
            catch (CryptographicException)
            {
                // OpenSSL and .NET report bad padding this way
            }
            catch (InvalidDataException)
            {
                // the managed Blowfish stream reports bad padding this way
            }
            Assert.NotEqual(input, wrong);
        }

        [Fact]
        public void BlowfishDecryptionKnowsItsPositionAfterAReadAndSeeksBackThere()
        {
            byte[] key = new byte[16].FillWithRandomData();
            // 28 bytes, valued 0 to 27, make three full 8-byte blocks and a 4-byte tail in a
            // padded last block.
            byte[] plain = new byte[28];
            for (int i = 0; i < plain.Length; i++)
            {
                plain[i] = (byte)i;
            }

            using (var decrypt = new MemoryStream(plain.EncryptWithBlowfishCBC(key)).DecryptWithBlowfishCBC(key))
            {
                var first = new byte[4];
                Assert.Equal(4, decrypt.Read(first, 0, 4));
                // Position counts plaintext bytes read, not cipher bytes.
                Assert.Equal(4, decrypt.Position);
                // The length is found by seeking to the end and back to the position.
                Assert.Equal(plain.Length, decrypt.Length);
                var rest = new MemoryStream();
                decrypt.CopyTo(rest);
                Assert.Equal(plain.AsSpan(4).ToArray(), rest.ToArray());
            }

            // A seek from the current position after a read lands on the byte asked for.
            using (var decrypt = new MemoryStream(plain.EncryptWithBlowfishCBC(key)).DecryptWithBlowfishCBC(key))
            {
                Assert.Equal(4, decrypt.Read(new byte[4], 0, 4));
                // Seeking 4 from position 4 lands at 8. The copy below must start at byte 8.
                Assert.Equal(8, decrypt.Seek(4, SeekOrigin.Current));
                var rest = new MemoryStream();
                decrypt.CopyTo(rest);
                Assert.Equal(plain.AsSpan(8).ToArray(), rest.ToArray());
            }

            // A read inside the last, padded block: the padding is not counted as read.
            using (var decrypt = new MemoryStream(plain.AsSpan(0, 5).ToArray().EncryptWithBlowfishCBC(key)).DecryptWithBlowfishCBC(key))
            {
                // Five bytes fit in one padded 8-byte block. After 2 are read, Position is 2,
                // Length is 5, and 3 bytes remain.
                Assert.Equal(2, decrypt.Read(new byte[2], 0, 2));
                Assert.Equal(2, decrypt.Position);
                Assert.Equal(5, decrypt.Length);
                var rest = new MemoryStream();
                decrypt.CopyTo(rest);
                Assert.Equal(plain.AsSpan(2, 3).ToArray(), rest.ToArray());
            }
        }

        [Fact]
        public void KeyTableRefusesAnEntryPastTheLastOneItCanSave()
        {
            byte[] key = new byte[32].FillWithRandomData();
            byte[] tableKey = new byte[32].FillWithRandomData();
            // The table protects key. Each added key can later reopen it.
            var table = new KeyTable(key);
            table.AddEncryptedKey(tableKey);
            // Loop indices 1 to 254 add 254 keys. With tableKey that makes 255, byte.MaxValue, so
            // the next add throws.
            for (int i = 1; i < byte.MaxValue; i++)
            {
                table.AddEncryptedKey(new byte[32].FillWithRandomData());
            }

            Assert.Throws<InvalidOperationException>(() => table.AddEncryptedKey(new byte[32].FillWithRandomData()));
            var saved = new MemoryStream();
            table.SaveToStream(saved);
            saved.Position = 0;
            // The saved table reopened with the first added key yields the original key.
            Assert.Equal(key, new KeyTable(saved, tableKey).Key);
        }

        [Fact]
        public void ManagedAndOpenSslBlowfishAgree()
        {
            // The managed cipher against the known answer of the cipher's test vectors and OpenSSL.
            var ecb = new BlowfishECB(new byte[8], 0, 8);
            var block = new byte[8];
            ecb.Encrypt(block, 0, block, 0, 8);
            Assert.Equal("4ef997456198dd78", Convert.ToHexString(block).ToLowerInvariant());

            byte[] key = new byte[56].FillWithRandomData();
            byte[] data = CompressionTests.SampleData(4096);
            // With a random 56-byte key, managed ECB and OpenSSL ECB over the same 4096 bytes must
            // give identical output.
            byte[] managed = data.EncryptWithBlowfish(key, CipherMode.ECB);
            using (var evp = new EvpBlowfish(CipherMode.ECB))
            using (var transform = evp.CreateTransform(key, null, true))
            {
                byte[] openSsl = transform.TransformFinalBlock(data, 0, data.Length);
                Assert.Equal(openSsl, managed);
            }
        }

        [Fact]
        public void ACertificatesPublicKeyEncryptsWhatItsPrivateKeyDecrypts()
        {
            using (var rsa = RSA.Create(2048))
            {
                // A self-signed RSA-2048 certificate valid from a day ago to a day ahead. The
                // export below keeps only its public part.
                var request = new CertificateRequest("CN=search", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var withKey = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                using (var publicOnly = new X509Certificate2(withKey.Export(X509ContentType.Cert)))
                {
                    // Encrypts with the public-only certificate; only the certificate holding the
                    // private key can decrypt the result.
                    byte[] cipherText = publicOnly.EncryptWithPublicKey("session-token");
                    Assert.Equal("session-token", withKey.DecryptWithPrivateKey(cipherText).FromUtf8());
                    Assert.Equal("session-token", withKey.DecryptWithPrivateKey(withKey.EncryptWithPrivateKey("session-token")).FromUtf8());
                    using (var exported = new RSACryptoServiceProvider())
                    {
                        // GetPrivateKey's result is imported as a CSP blob. Decrypt with true uses
                        // OAEP padding, so the public-key cipher text must be OAEP-padded for this
                        // to pass.
                        exported.ImportCspBlob(withKey.GetPrivateKey());
                        Assert.Equal("session-token", exported.Decrypt(cipherText, true).FromUtf8());
                    }
                }
            }
        }

        [Fact]
        public void HashesAndCrcMatchKnownValues()
        {
            byte[] text = System.Text.Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for 123456789. The extension and
            // Crc32Managed must both produce it.
            Assert.Equal(0xCBF43926u, text.ToCrc());
            Assert.Equal(0xCBF43926u, Crc32Managed.Compute(text, 0, text.Length));

            byte[] abc = System.Text.Encoding.ASCII.GetBytes("abc");
            // Digests of abc compared with the standard MD5, SHA-1 and SHA-256 values.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Convert.ToHexString(abc.ToMD5Hash()).ToLowerInvariant());
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Convert.ToHexString(abc.ToSHA1Hash()).ToLowerInvariant());
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Convert.ToHexString(abc.ToSHA256Hash()).ToLowerInvariant());

            using (var sha = new EvpSha256())
            {
                // Hashing one byte, then the last two, must give the same SHA-256 as hashing all
                // three at once.
                sha.TransformBlock(abc, 0, 1, null, 0);
                sha.TransformFinalBlock(abc, 1, 2);
                Assert.Equal(abc.ToSHA256Hash(), sha.Hash);
            }
        }
    }
}
