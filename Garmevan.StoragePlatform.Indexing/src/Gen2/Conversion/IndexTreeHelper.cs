using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
    /// <summary>
    /// Holds the path separator found in the source paths and rewrites plugin paths into ordinary
    /// paths.
    /// </summary>
    public class IndexTreeHelper
    {
        public const string LEGACY_ROOT_NAME = "Legacy";
        public const string META_DIR_NAME = "meta";

        public char Separator { get; private set; } = '\\';

        private static IndexMapKey[] indexMapKeys;
        private static string[] dataFormats;

        private char[] separators;

        private string separatorAsString;

        public char[] Separators
        {
            get
            {
                // Until a separator is detected, the default backslash is used and cached, but
                // GetSeparatorFromPath replaces it.
                if (!knowSeparator && separators == null)
                {
                    separators = new[] { Separator };
                }
                return separators;
            }
        }

        public string SeparatorAsString
        {
            get
            {
                if (!knowSeparator && separatorAsString == null)
                {
                    separatorAsString = Separator.ToString(CultureInfo.InvariantCulture);
                }
                return separatorAsString;
            }
        }

        private bool knowSeparator;

        private readonly NLog.Logger logger;

        public IndexTreeHelper(NLog.Logger logger)
        {
            this.logger = logger;
        }

        public void GetSeparatorFromPath(string path)
        {
            // Any forward slash in the path selects '/', otherwise '\\' is used; this is decided
            // once from a single sample path.
            var separator = path.IndexOf('/') < 0 ? '\\' : '/';
            Separator = separator;
            separatorAsString = separator.ToString(CultureInfo.InvariantCulture);
            separators = new[] { separator };
            knowSeparator = true;
        }

        public IndexMapKey[] GetIndexMapKeys()
        {
            return indexMapKeys ?? (indexMapKeys = new[] { KnownIndexMapKeys.Win32FileBasicInfo, KnownIndexMapKeys.Win32SecurityDescriptor, KnownIndexMapKeys.LastModifiedResolution });
        }

        public string[] GetDataFormats()
        {
            return dataFormats ?? (dataFormats = new[] { "STANDARD" });
        }

        public ExtraData GetLastModifiedResolution()
        {
            // The value 1 is stored as big-endian bytes.
            var data = ByteOrderConverter.GetBytes(1, ByteOrder.BigEndian);
            // Retina seems to use a string definition for the ExtraData which specified the length
            var entry = new ExtraData { DataLength = data.Length };

            // SetData doesn't duplicate the buffer
            entry.SetData(data, false);
            return entry;
        }

        public IndexMap GetIndexHeaderExtraMap(IndexMapKey[] mapKeys = null)
        {
            if (mapKeys == null)
            {
                mapKeys = GetIndexMapKeys();
            }
            var indexExtraData = new IndexMap
            {
                new IndexMapEntry(mapKeys, 2, GetLastModifiedResolution())
            };
            return indexExtraData;
        }

        public BackupSetInfo[] GetBackupSetInfos(BackupLayout layout)
        {
            return new[]
            {
                new BackupSetInfo(layout.BackupSet, 0, "Default"),
            };
        }

        /// <summary>
        /// Rewrites a path shaped like Plugins/&lt;id&gt;/&lt;part&gt;/... in place and returns
        /// false when it has fewer than three parts, leaving entryPath unchanged; directoryType
        /// stays Plugins unless the path becomes a normal volume path.
        /// </summary>
        public bool ParsePluginEntryPath(ref string entryPath, IndexMetaEntry metaEntry, out DirectoryType directoryType, bool useFullPluginsRoot = false)
        {
            directoryType = DirectoryType.Plugins;

            var entryParts = entryPath.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            var length = entryParts.Length;
            if (length < 3)
            {
                return false;
            }

            // On a parse failure, pluginId keeps its default value and processing goes on after
            // the error is logged.
            if (!Enum.TryParse(entryParts[1], out PluginId pluginId))
            {
                logger.Error("Unexpected Plugin number {0} in path {1}", entryParts[1], entryPath);
            }

            // Note - in processing we use entryParts here (bypassing additional char[] allocs) because we have to modify some entries.
            if (pluginId == PluginId.Workspace)
            {
                // Rename that path to legacy
                entryParts[0] = useFullPluginsRoot ? GetFullPluginsRootPath() : LEGACY_ROOT_NAME;
                entryParts[1] = META_DIR_NAME;
                if (entryParts[2].Equals("Workspace:", StringComparison.OrdinalIgnoreCase))
                {
                    entryParts[2] = "Workspace";
                }
                else
                {
                    logger.Warn("Unexpected path in Workspace Plugin: {0}", entryPath);
                    entryParts[0] = useFullPluginsRoot ? GetFullPluginsRootPath() : LEGACY_ROOT_NAME;
                    entryParts[1] = pluginId.GetDescription();
                }
            }
            else if (pluginId == PluginId.VSS)
            {
                if (!entryParts[2].Equals("zzz:", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApplicationException($"Unexpected path in VSS Plugin: {entryPath}");
                }
                // Re-write the path using the mountpoint (eg "C:") as the new top-level directory
                List<string> volumeParts = null;
                for (var i = 3; i < length; ++i)
                {
                    // Find where the mount point is, as it isn't always just zzz:
                    var part = entryParts[i];
                    // A mount point is a two-character part that contains a colon, such as "C:"; a
                    // second match makes the path ambiguous, so it is rejected.
                    if (part.Length == 2 && part.Contains(':'))
                    {
                        if (volumeParts != null)
                        {
                            throw new ApplicationException($"Unexpected path in VSS Plugin: {entryPath}");
                        }

                        volumeParts = new List<string>(length - i) { part };
                    }
                    else
                    {
                        // Once we find the mountpoint, we can copy the rest of the path after it.
                        volumeParts?.Add(part);
                    }
                }

                if (volumeParts != null)
                {
                    // The new path starts at the mount point, for example Plugins/n/zzz:/x/C:/dir
                    // becomes C:/dir.
                    entryParts = volumeParts.ToArray();
                    directoryType = DirectoryType.Normal;
                }
                else
                {
                    IndexEntryType type = metaEntry.Entry.EntryType;
                    // We need to rename the 'zzz:' entry with the VSS name. 
                    if (type == IndexEntryType.Directory)
                    {
                        entryParts[0] = useFullPluginsRoot ? GetFullPluginsRootPath() : LEGACY_ROOT_NAME;
                        entryParts[1] = META_DIR_NAME;
                        entryParts[2] = "VSS";
                    }
                    else if (type == IndexEntryType.File ||
                             type == IndexEntryType.PatchFile ||
                             type == IndexEntryType.Unchanged)
                    {
                        // This happens when a full backup ends on VSS process - it never
                        // gets to create and mount the VSS snapshot and it thinks everything under the 
                        // zzz: mount point has been deleted. Just change the label and use the meta file.
                        entryParts[0] = useFullPluginsRoot ? GetFullPluginsRootPath() : LEGACY_ROOT_NAME;

                        entryParts[1] = META_DIR_NAME;
                        entryParts[2] = "VSS";
                        logger.Trace("Found meta file ({0}) for VSS: {1}", type, entryPath);
                    }
                    else
                    {
                        throw new ApplicationException($"Unexpected entry type of {type} in VSS Plugin: {entryPath}");
                    }
                }
            }
            else
            {
                // Other plugins
                // Because of an issue with the SYSTEM Uid (all S-1-5-18) and how the Index creator interpret it, we
                // need to add a prefix directory for the hash if there isn't one already, eg: Plugins/#15/Service/userprofile/user1
                if (entryParts[2].Length != 2)
                {
                    logger.Error("Unexpected path in Plugin {0}: {1}", pluginId, entryPath);

                    entryParts[0] = LEGACY_ROOT_NAME;
                    entryParts[1] = pluginId.GetDescription();
                }
                else
                {
                    // Remove the Plugins/<n> part of the path
                    var newLength = length - 2;
                    var newPath = new string[newLength];
                    Array.Copy(entryParts, 2, newPath, 0, newLength);
                    entryParts = newPath;
                    directoryType = DirectoryType.Normal;
                }
            }

            entryPath = string.Join(SeparatorAsString, entryParts);
            return true;
        }

        /// <summary>
        /// For example, with '\\' this gives \\Legacy\Plugins.
        /// </summary>
        private string GetFullPluginsRootPath() => $"{Separator}{Separator}{LEGACY_ROOT_NAME}{Separator}Plugins";
    }
}
