using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// File trust checks, and the item range text that data erasures carry ("1-5,9,12-14").
    /// </summary>
    public class UtilitiesHelper : IUtilitiesHelper
    {
        /// <summary>The publisher that server and agent files are signed by.</summary>
        private const string TrustedPublisher = "Renvinex";

        /// <summary>
        /// True when the file carries an Authenticode signature whose certificate chain the OS trusts
        /// and whose subject is the trusted publisher. notOsTrusted runs when the OS does not trust the
        /// signature, notTrusted when it is signed by someone else. Where the OS cannot check
        /// Authenticode, no file is trusted.
        /// </summary>
        public bool FileIsTrusted(string path, Action notOsTrusted = null, Action notTrusted = null)
        {
            X509Certificate2 certificate;
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    notOsTrusted?.Invoke();
                    return false;
                }

                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (Exception)
            {
                notOsTrusted?.Invoke();
                return false;
            }

            using (var chain = new X509Chain())
            {
                if (!chain.Build(certificate))
                {
                    notOsTrusted?.Invoke();
                    return false;
                }
            }

            if (certificate.GetNameInfo(X509NameType.SimpleName, false)?.IndexOf(TrustedPublisher, StringComparison.OrdinalIgnoreCase) < 0
                && certificate.Subject.IndexOf(TrustedPublisher, StringComparison.OrdinalIgnoreCase) < 0)
            {
                notTrusted?.Invoke();
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the jar holds a signature: a signature file (.SF) with its signature block
        /// (.RSA, .DSA or .EC) under META-INF.
        /// </summary>
        public bool IsJarSigned(string filename)
        {
            try
            {
                using (var jar = ZipFile.OpenRead(filename))
                {
                    var metaInf = jar.Entries
                        .Where(e => e.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase))
                        .Select(e => e.FullName)
                        .ToList();
                    return metaInf.Any(n => n.EndsWith(".SF", StringComparison.OrdinalIgnoreCase)) &&
                           metaInf.Any(n => n.EndsWith(".RSA", StringComparison.OrdinalIgnoreCase) ||
                                            n.EndsWith(".DSA", StringComparison.OrdinalIgnoreCase) ||
                                            n.EndsWith(".EC", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes (start, count) ranges, sorted by start, as "start-end" items joined by commas;
        /// ranges that touch are joined and a single item is written alone.
        /// </summary>
        public static string GetRangeFromItemRanges(IEnumerable<(int start, int count)> ranges)
        {
            var text = new StringBuilder();
            int? first = null;
            int last = 0;

            void Flush()
            {
                if (first == null) return;
                if (text.Length > 0) text.Append(',');
                text.Append(first.Value);
                if (last != first.Value) text.Append('-').Append(last);
            }

            foreach (var (start, count) in ranges)
            {
                if (count <= 0) continue;
                int end = start + count - 1;
                if (first != null && start <= last + 1)
                {
                    last = Math.Max(last, end);
                    continue;
                }

                Flush();
                first = start;
                last = end;
            }

            Flush();
            return text.ToString();
        }

        /// <summary>
        /// Calls newRange(start, count) for each item of a range text made by
        /// <see cref="GetRangeFromItemRanges"/>.
        /// </summary>
        public static void GetItemsFromRange(string ranges, Action<int, int> newRange)
        {
            if (string.IsNullOrWhiteSpace(ranges)) return;

            foreach (string item in ranges.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] bounds = item.Trim().Split('-');
                int start = int.Parse(bounds[0]);
                int end = bounds.Length > 1 ? int.Parse(bounds[1]) : start;
                if (bounds.Length > 2 || end < start)
                {
                    throw new FormatException("Invalid item range " + item);
                }

                newRange(start, end - start + 1);
            }
        }
    }
}
