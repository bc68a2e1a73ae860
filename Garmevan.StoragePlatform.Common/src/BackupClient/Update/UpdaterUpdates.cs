/*
 * Finds updater .jar files in the "client" folder of each supplied directory and its subfolders.
 * Each file becomes an Item carrying the file, a version read from its name and a protocol read
 * from the nearest numeric parent folder, and the items are sorted newest first.
 * FullPathForClientVersion builds the expected path from the same constants, so the searched
 * layout and the reported path agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Garmevan.StoragePlatform.Common.Properties;
using static Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update;

public partial class UpdaterUpdates {

    /// <summary>
    /// FullPathForClientVersion builds
    /// client/&lt;protocol&gt;/&lt;version&gt;/updater_v&lt;version&gt; from these, while Load only
    /// requires names starting with updater and ending in .jar.
    /// </summary>
    private const string UPDATER_FOLDER_NAME = "client";
    private const string UPDATE_FILE_PREFIX_ID = "updater";
    private const string UPDATER_FILE_EXTENSION = ".jar";

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public class Item : IComparable<Item>{

        [field : CanBeNull]
        public FileInformation FileInfo{ get; internal set; }

        public Version Version{ get; internal set; }
        public int ProtocolVersion{ get; set; }

        /// <summary>
        /// Ordering uses Version only, so two items with equal versions but different protocols
        /// compare as equal.
        /// </summary>
        public int CompareTo(Item other)
            => Version.CompareTo(other.Version);
    }

    /// <summary>
    ///     List of updates sorted in descending order by client version
    /// </summary>
    public IOrderedEnumerable<Item> Items{ get; private set; }

    private class LoaderHelper : UpdatesLoader<UpdaterUpdates, Item>.IHelper{

        public UpdaterUpdates CreateUpdates(IOrderedEnumerable<Item> items) => new UpdaterUpdates{ Items = items };

        /// <summary>
        /// Any failure, whether in parsing the name or in finding a protocol folder, is logged at
        /// debug level and yields null, which UpdatesLoader filters out. For
        /// "client/7/1.2.3/updater_v1.2.3.jar" the name parts are "updater" and "v1.2.3".
        /// </summary>
        public Item ItemFromFileInfo(FileInformation file){
            string fileName = file.FullPath;
            try{
                string[] elementsOfFileName = Path
                                              .GetFileNameWithoutExtension(fileName)
                                              .ToLowerInvariant()
                                              .Split('_');

                return new Item{ FileInfo        = file,
                                 Version         = ExtractClientVersion(elementsOfFileName),
                                 ProtocolVersion = GetProtocolFromFile(file) };
            }
            catch(Exception e){
                logger.Debug(Garmevan.StoragePlatform.Common.Properties.Resources.Could_not_parse_update_file__0____1_, fileName, e.Message);
                return null;
            }
        }

    }

    /// <summary>
    /// Walks up from the immediate parent: for client/7/1.2.3/updater_v1.2.3.jar, "1.2.3" is not an
    /// integer, so the next folder up gives 7. Running out of folders, signalled by a null name,
    /// throws.
    /// </summary>
    private static int GetProtocolFromFile(FileInformation file){
        var parentOffset = 1;
        var folderName = ExtractUpdaterFileUtils.GetParentFolderName(file, parentOffset);
        while(folderName != null){
            if(int.TryParse(folderName, out int protocol)){
                return protocol;
            }

            folderName = ExtractUpdaterFileUtils.GetParentFolderName(file, ++parentOffset);
        }

        throw new Exception("Could not extract protocol for updater: Invalid path: " + file.FullPath);
    }

    public static UpdaterUpdates Load(IDirectorySupplier directorySupplier) => Load(Storage.FileSystem, directorySupplier);

    internal static UpdaterUpdates Load(CommonFileSystem fileSystem, IDirectorySupplier directorySupplier){
        var helper = new LoaderHelper();
        string updateFolderName = UPDATER_FOLDER_NAME;
        string updateFilePrefixId = UPDATE_FILE_PREFIX_ID;
        string fileExtension = UPDATER_FILE_EXTENSION;
        // The constants are copied into locals because an argument passed with the in modifier
        // must be a variable.
        var loader = new UpdatesLoader<UpdaterUpdates, Item>(helper, in updateFolderName, in updateFilePrefixId, in fileExtension);
        return loader.Load(fileSystem, directorySupplier);
    }

    public static string FullPathForRequest(IClientRequest request) => FullPathForClientVersion(request.Version, request.ProtocolVersion);

    /// <summary>
    /// Version 1.2.3 with protocol 7 gives UpdateSearchPath/client/7/1.2.3/updater_v1.2.3, with no
    /// extension appended.
    /// </summary>
    public static string FullPathForClientVersion(Version version, int protocolVersion){
        string strVersion = version.ToString();
        string[] pathParts = {UPDATER_FOLDER_NAME,
                              protocolVersion.ToString(),
                              strVersion,
                              UPDATE_FILE_PREFIX_ID + "_v" + strVersion};
        return Globals.BaseSettings.UpdateSearchPath.CombinePaths(pathParts);
    }

}
