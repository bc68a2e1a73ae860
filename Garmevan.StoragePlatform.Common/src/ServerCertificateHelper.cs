using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.Blowfish;
using Renvinex.Utilities.Strings;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Garmevan.StoragePlatform.Common.Properties;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Stores and replaces the server's PKCS#12 certificate and decides which remote certificate
    /// errors are tolerated.
    /// </summary>
    public class ServerCertificateHelper
    {
        private static readonly Lazy<Logger> _logger = new Lazy<Logger>(LogManager.GetCurrentClassLogger);

        /// <summary>
        /// Returns true when the certificate was installed or matches the stored one byte for byte;
        /// any failure is logged and returns false.
        /// </summary>
        public static bool SaveCertificate(string filename, byte[] p12File)
        {
            try
            {
                if (filename == null)
                    throw new ArgumentNullException(nameof(filename));
                if (p12File == null)
                    throw new ArgumentNullException(nameof(p12File));

                // exclude possibility that the file is already present
                if (Globals.BaseSettings.ServerCertFile != null && File.Exists(Globals.BaseSettings.ServerCertFile))
                {
                    // An identical certificate is accepted without rewriting the file or replacing
                    // the in-memory certificate.
                    byte[] bytes = Storage.ReadAllBytes(Globals.BaseSettings.ServerCertFile);
                    if (bytes.ContentsEquals(p12File))
                    {
                        _logger.Value.Info("Ignoring received SSL certificate that is identical to the current certificate");
                        return true;
                    }
                }

                // decrypt the filename to get the password to use (no key: no password, as the server loads its file)
                string pass = string.Empty;
                if (!string.IsNullOrEmpty(Globals.CertPassKey))
                {
                    byte[] encryptedPassword = Conversion.HexToBytes(Path.GetFileNameWithoutExtension(filename));
                    // The file name, without extension, is the hex form of the Blowfish-encrypted
                    // password, so renaming the file makes it unreadable.
                    pass = BlowfishECB.DecryptToString(encryptedPassword, Globals.CertPassKey);
                }

                // parse the file
                var cert = new X509Certificate2(p12File, pass, X509KeyStorageFlags.Exportable);
                // Expired or not-yet-valid certificates throw here and end up as false; a
                // certificate without a private key is rejected before anything is saved.
                cert.CheckValidity();
                if (!cert.HasPrivateKey)
                    return false;

                // set the new server cert
                Globals.ServerCertificate = cert;

                // save the file
                string savePath = Formatting.CombinePath(Globals.SettingsFolder, filename);
                // The settings path is updated only after the bytes are written, so it never
                // points at a missing file from this call.
                p12File.SaveToFile(savePath);
                Globals.BaseSettings.ServerCertFile = savePath;

                _logger.Value.Info("Received new certificate valid from {0} to {1}", cert.NotBefore, cert.NotAfter);

                return true;
            }
            catch (Exception ex)
            {
                _logger.Value.Error(ex, "Could not save new SSL certificate");
                return false;
            }
        }

        /// <summary>
        /// Replaces the stored certificate with one that lacks a private key by borrowing the
        /// existing key; requires an existing certificate file and throws on a key mismatch.
        /// </summary>
        public static void SaveNewCertificate(X509Certificate2 newCert)
        {
            if (Globals.BaseSettings.ServerCertFile == null)
                throw new ArgumentNullException("ServerCertFile cannot be null");
            newCert.CheckValidity();

            // decrypt the filename to get the password to use
            byte[] encryptedPassword = Conversion.HexToBytes(Path.GetFileNameWithoutExtension(Globals.BaseSettings.ServerCertFile));
            string pass = BlowfishECB.DecryptToString(encryptedPassword, Globals.CertPassKey);
            var cert = new X509Certificate2(Globals.BaseSettings.ServerCertFile, pass, X509KeyStorageFlags.Exportable);

            // Ensure the new cert will retain the private key
            if (!cert.PublicKeyMatches(newCert))
                throw new ArgumentException(Resources.The_public_key_of_the_new_certificate_does_not_match_the_private_key_of_the_existing_certificate, nameof(newCert));

            // If it did not, the certificate will be recognized as a certificate without a private key
            newCert.PrivateKey = cert.PrivateKey;

            // serialize the new cert and save it
            byte[] p12File = newCert.Export(X509ContentType.Pfx, pass);
            // Overwrites the file in place with the same password, so the file name and its
            // encrypted password stay valid.
            File.WriteAllBytes(Globals.BaseSettings.ServerCertFile, p12File);

            // new cert should be well formed already, but verify and assign the private key just in case
            newCert = new X509Certificate2(Globals.BaseSettings.ServerCertFile, pass, X509KeyStorageFlags.Exportable);
            // The in-memory certificate is swapped only if the reloaded file really carries a
            // private key.
            if (newCert.HasPrivateKey)
            {
                Globals.ServerCertificate = newCert;
            }

            _logger.Value.Info("Received new certificate valid from {0} to {1}", newCert.NotBefore, newCert.NotAfter);
        }

        /// <summary>
        /// Validation callback: clean chains pass, and the licence server host is accepted even
        /// with errors; all other hosts with errors are rejected.
        /// </summary>
        public static bool OnServerCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            // Only HttpWebRequest senders expose the target host; other senders with errors are
            // always rejected.
            var httpWebRequest = sender as HttpWebRequest;
            if (httpWebRequest != null)
            {
                var licenceServerUri = new Uri("https://licence.example");
                if (httpWebRequest.RequestUri.Host.Equals(licenceServerUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    // If working behind a TLS inspecting firewall, the client certificate will be replaced. We check only for the licence server
                    _logger.Value.Debug("Certificate validation for host {0} failed : {1}", httpWebRequest.RequestUri.Host, sslPolicyErrors.ConvertToString());
                    return true;
                }
            }

            return false;
        }
    }
}
