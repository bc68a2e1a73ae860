/*
 * Finds an update package set that can convert an incoming client: it pairs each converter jar
 * with the converter json, client update and updater update that share its folder and version. It
 * then checks the json against the client's type and version. GetLatestConversion first validates
 * the arguments and builds the candidates. WithCompatibleArtifacts then keeps the first candidate,
 * in converter load order, that has a brand and an acceptable JRE. The shared logger records at
 * Debug level why each candidate was dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Newtonsoft.Json;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common
{
    public static class SeToEseConverter
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Result handed to callers; Jre is null when no JRE package was found but the client's JVM
        /// fits, or when the client already has one at least as new.
        /// </summary>
        public class Artifacts
        {
            internal ClientArtifacts ClientArtifacts { get; set; }
            internal BrandUpdates.Item Brand { get; set; }
            internal JreUpdates.Item Jre { get; set; }

            internal Artifacts RemoveJreIfVersionOlderThan(Version clientJvmVersion)
            {
                if (Jre.PackageVersion <= clientJvmVersion)
                {
                    Jre = null;
                }

                return this;
            }

            internal static Version GetJreVersion(string clientJvmVersion)
            {
                Version seJvmVersion = new Version();
                if (!string.IsNullOrWhiteSpace(clientJvmVersion))
                {
                    if (!Version.TryParse(clientJvmVersion.Replace("_", "."), out seJvmVersion))
                    {
                        // Version.TryParse leaves the out value null on failure, so it is reset to
                        // keep the 0.0 fallback.
                        seJvmVersion = new Version();
                    }
                }

                return seJvmVersion;
            }
        }

        /// <summary>
        /// One converter candidate with its three matching update items and the parsed
        /// ConverterInfo; the private setters mean only Create fills them.
        /// </summary>
        public class ClientArtifacts
        {
            // Converter
            internal ConverterUpdates.Item Converter { get; private set; }

            // Client Item
            internal ClientUpdates.Item ClientItem { get; private set; }

            // Updater Item
            internal UpdaterUpdates.Item UpdateItem { get; private set; }

            internal ConverterInfo ConverterInfo { get; private set; }

            /// <summary>
            /// Returns null as soon as any piece is missing, in the order json, client, updater.
            /// The converter json file is only read by ValidateConversionJson after all three
            /// lookups succeed. Matching uses the jar's parent folder and exact version equality.
            /// </summary>
            private static ClientArtifacts Create(ConverterUpdates.Item converter, IAllUpdates allUpdates, ConverterUpdates jsonConverters, ClientType clientType, Version clientVersion, string platform)
            {
                ConverterUpdates.Item conversionJson = jsonConverters.Items.FirstOrDefault(jsonItem => converter.FileInfo.ParentFolder.Equals(jsonItem.FileInfo.ParentFolder) && converter.Version.Equals(jsonItem.Version));
                if (conversionJson == null)
                {
                    logger.Debug("Could not find a converter.json for converter with version {0}", converter.Version);
                    return null;
                }

                // The client item must also match the requested platform, so a converter with no
                // client build for that platform is skipped.
                ClientUpdates.Item clientItem = allUpdates.ClientUpdates.FirstOrDefault(clientUpdate => clientUpdate.OperatingSystem.SameText(platform) && clientUpdate.FileInfo.ParentFolder.Equals(converter.FileInfo.ParentFolder) && clientUpdate.Version.Equals(converter.Version));
                if (clientItem == null)
                {
                    logger.Debug("Could not find a client update for converter with version {0}", converter.Version);
                    return null;
                }

                UpdaterUpdates.Item updateItem = allUpdates.UpdaterUpdates.FirstOrDefault(updaterItem => converter.FileInfo.ParentFolder.Equals(updaterItem.FileInfo.ParentFolder) && converter.Version.Equals(updaterItem.Version));
                if (updateItem == null)
                {
                    logger.Debug("Could not find an updater for converter with version {0}", converter.Version);
                    return null;
                }

                if (ValidateConversionJson(clientType, clientVersion, conversionJson, out ConverterInfo converterInfo))
                {
                    return new ClientArtifacts { Converter = converter, UpdateItem = updateItem, ClientItem = clientItem, ConverterInfo = converterInfo };
                }

                logger.Debug("Updates for converter with version {0} were found but converter not allowed for incoming client", converter.Version);
                return null;
            }

            /// <summary>
            /// The Select and Where are deferred, so Create, and its file read, runs only when the
            /// result is enumerated, and again on every enumeration.
            /// </summary>
            internal static IEnumerable<ClientArtifacts> WithMatchingConverter(IAllUpdates allUpdates, IDirectorySupplier directorySupplier, ClientType clientType, Version clientVersion, string platform)
            {
                ConverterUpdates converterUpdates = ConverterUpdates.LoadJarItems(directorySupplier);
                ConverterUpdates converterJsonUpdates = ConverterUpdates.LoadJsonItems(directorySupplier);

                return converterUpdates.Items.Select(converter => Create(converter, allUpdates, converterJsonUpdates, clientType, clientVersion, platform)).Where(item => item != null);
            }
        }

        /// <summary>
        /// Parsing ignores case, so "ese" and "ESE" give the same value; unknown text fails with
        /// ArgumentException.
        /// </summary>
        private static ClientType ToClientType(string clientTypeString)
        {
            return Enum.TryParse<ClientType>(clientTypeString, ignoreCase: true, out ClientType ct) ? ct : throw new ArgumentException($"Invalid clientType {clientTypeString}");
        }

        private static void CheckThatClientBrandIsSpecified(string clientBrandId)
        {
            if (string.IsNullOrWhiteSpace(clientBrandId)) throw new ArgumentException("Client brand was not specified");
        }

        /// <summary>
        /// Throws ArgumentException for a bad client type, a missing brand or no candidates at all.
        /// It returns null when candidates exist but none has a brand and a usable JRE.
        /// </summary>
        public static Artifacts GetLatestConversion(string clientTypeString, Version clientVersion, string clientBrandId, string platform, int clientBitness, string existingJvmVersion)
        {
            var clientType = ToClientType(clientTypeString);
            CheckThatClientBrandIsSpecified(clientBrandId);

            var rootDirectorySupplier = new UpdateRootDirectorySupplier();
            var allUpdates = AllUpdates.Get(rootDirectorySupplier);
            // ToList evaluates every candidate once, so the Any check below and the later
            // selection share the same Create results.
            List<ClientArtifacts> clientArtifacts = ClientArtifacts.WithMatchingConverter(allUpdates, rootDirectorySupplier, clientType, clientVersion, platform).ToList();

            if (!clientArtifacts.Any())
            {
                logger.Debug("No valid ESE client updates were found on the Storage Platform");
                throw new ArgumentException("No valid ESE client updates were found on the Storage Platform");
            }

            return clientArtifacts.WithCompatibleArtifacts(allUpdates, platform, clientBitness, clientBrandId, existingJvmVersion);
        }

        private static Artifacts WithCompatibleArtifacts(this IEnumerable<ClientArtifacts> clientArtifacts, IAllUpdates allUpdates, string clientOperatingSystem, int clientBitness, string clientBrandId, string clientJvmVersion)
        {
            var artifacts = clientArtifacts.Select(clientArtifact =>
            {
                // Select is lazy and FirstOrDefault stops at the first non-null result, so brand
                // and JRE lookups are skipped for later candidates.
                BrandUpdates.Item brandItem = clientArtifact.GetLatestBrandFor(allUpdates, clientBrandId);
                JreUpdates.Item jreItem = clientArtifact.GetLatestJreFor(allUpdates, clientOperatingSystem, clientBitness);

                // A candidate is rejected without a brand, or without a JRE package unless the
                // client's JVM minor equals JreCompatibility. For example, client "1.8.0_202"
                // gives minor 8, so JreCompatibility "8" keeps the candidate with Jre null; an
                // empty JVM string gives minor "0".
                return brandItem is null || (jreItem == null && !clientArtifact.ClientItem.JreCompatibility.Equals(Artifacts.GetJreVersion(clientJvmVersion).Minor.ToString()))
                    ? null
                    : new Artifacts
                    {
                        Jre = jreItem,
                        Brand = brandItem,
                        ClientArtifacts = clientArtifact
                    };

            }).FirstOrDefault(item => item != null);

            // With no match the result is null; with no JRE nothing needs trimming. Otherwise a
            // client JVM that is equal or newer drops the JRE, while an empty JVM (0.0) keeps it.
            return artifacts?.Jre == null
                ? artifacts
                : artifacts.RemoveJreIfVersionOlderThan(Artifacts.GetJreVersion(clientJvmVersion));
        }

        private static JreUpdates.Item GetLatestJreFor(this ClientArtifacts clientArtifacts, IAllUpdates allUpdates, string clientPlatform, int clientBitness)
        {
            ClientUpdates.Item client = clientArtifacts.ClientItem;

            // The JRE is picked by the client's platform and bitness, limited to the client
            // build's JreCompatibility.
            return allUpdates.JreUpdates.GetLatest(clientPlatform, clientBitness, client.JreCompatibility);
        }

        private static BrandUpdates.Item GetLatestBrandFor(this ClientArtifacts clientArtifacts, IAllUpdates allUpdates, string clientBrandId)
        {
            ClientUpdates.Item client = clientArtifacts.ClientItem;
            // The brand must match the requested id, the client build's BrandCompatibility and its
            // Edition.
            BrandUpdates.Item brandItem = allUpdates.BrandUpdates.GetLatest(clientBrandId, client.BrandCompatibility, client.Edition);

            if (brandItem == null)
                logger.Debug("No {0} brand updates were found on the Storage Platform for client version {1}.", clientBrandId, client.Version);

            return brandItem;
        }


        /// <summary>
        /// Returns true, with the parsed info, only when some entry names this client type and its
        /// minimum version is blank or not above clientVersion.
        /// </summary>
        public static bool ValidateConversionJson(ClientType currentClient, Version clientVersion, ConverterUpdates.Item converterJson, out ConverterInfo updateInfo)
        {
            // Cleared first so every false return, including the catch path, leaves updateInfo
            // null.
            updateInfo = null;
            FileInformation converterJsonFileInformation = converterJson.FileInfo;

            try
            {
                // FileShare.ReadWrite allows the read even while other handles have the file open
                // for writing.
                using (FileStream stream = Storage.ReadFile(converterJsonFileInformation.FullPath, FileShare.ReadWrite))
                {
                    // The whole file is read as one string before deserializing.
                    string content = stream.ReadString((int)stream.Length);
                    ConverterInfo info = JsonConvert.DeserializeObject<ConverterInfo>(content);

                    //json file validation
                    if (info?.Clients == null || info.Clients.Count == 0)
                    {
                        logger.Debug("Deserialized ConverterInfo is empty from {0}", converterJsonFileInformation.FullPath);
                        return false;
                    }

                    // Entries are matched on the enum name of the client type against each entry's
                    // Type text.
                    List<ConverterInfo.ClientTypeInfo> allowedClients = info.Clients.Where(ct => currentClient.ToString().SameText(ct.Type)).ToList();
                    if (!allowedClients.Any())
                    {
                        logger.Info("Converter is not allowed for client type {0}", currentClient);
                        logger.Debug("Clients types that can use converter are {0}", info.Clients);
                        return false;
                    }

                    // The comparison is inclusive: a client exactly at MinimumVersion is allowed.
                    // Version.Parse throws on a malformed minimum, which the catch below turns
                    // into a rejection of the whole converter.
                    IEnumerable<ConverterInfo.ClientTypeInfo> allowedVersions = allowedClients.Where(ct => string.IsNullOrWhiteSpace(ct.MinimumVersion) || clientVersion >= Version.Parse(ct.MinimumVersion));
                    // Any evaluates the deferred Where, which is where a malformed MinimumVersion
                    // throws.
                    if (!allowedVersions.Any())
                    {
                        logger.Info("Client version {0} is not allowed, must be version for client type {1}", clientVersion, currentClient);
                        // The joined list is built only when Debug logging is on, so the
                        // string.Join cost is skipped otherwise.
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Client versions that can use this converter are {0}", string.Join(", ", info.Clients));
                        }

                        return false;
                    }

                    // Set only here, after both filters pass, so the caller gets info exclusively
                    // for an accepted converter.
                    updateInfo = info;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // I/O failures, JSON errors and bad version strings all end here, and the
                // converter is treated as not allowed.
                logger.Debug(ex, "Unable to validate converter json file. " + ex.Message);
                return false;
            }
        }
    }
}
