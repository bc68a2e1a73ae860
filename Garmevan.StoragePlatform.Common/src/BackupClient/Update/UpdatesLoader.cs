/*
 * Collects the update items of one kind. It appends a fixed folder name to each supplied directory
 * and lists files recursively, keeping those whose names start with a prefix (ignoring case) and
 * that carry the extension. Each kept file is converted through the helper, nulls are dropped, and
 * the rest are sorted in descending order before the helper wraps them.
 */
using System;
using System.IO;
using System.Linq;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update;

internal class UpdatesLoader<TUpdatesT, TItemT> where TItemT : IComparable<TItemT>{

    private readonly IHelper helper;
    private readonly string fileExtension;
    private readonly string updateFolderName;
    private readonly string updateFilePrefixId;

    /// <summary>
    /// ".zip" is used when no extension is passed.
    /// </summary>
    public UpdatesLoader(IHelper helper, in string updateFolderName, in string updateFilePrefixId, in string fileExtension=".zip"){
        this.helper = helper;
        this.updateFolderName = updateFolderName;
        this.updateFilePrefixId = updateFilePrefixId;
        this.fileExtension = fileExtension;
    }

    internal TUpdatesT Load(CommonFileSystem fileSystem, IDirectorySupplier directorySupplier){
        var updateFolders = from dir in directorySupplier.GetDirectories()
                            select Formatting.CombinePath(dir, updateFolderName);

        // The query is deferred: the file system is scanned only when the result is enumerated,
        // and scanned again on each enumeration.
        IOrderedEnumerable<TItemT> items = from folder in updateFolders
                                           from file in fileSystem.GetEntries(folder, ReturnDirectories.No, SearchOption.AllDirectories)
                                           where file.Name.StartsWith(updateFilePrefixId, StringComparison.OrdinalIgnoreCase)
                                                 && file.ExtensionIs(fileExtension)
                                           select helper.ItemFromFileInfo(file)
                                           into item
                                           where item != null
                                           orderby item descending
                                           select item;

        return helper.CreateUpdates(items);
    }

    /// <summary>
    /// ItemFromFileInfo returns null for a file that should be skipped.
    /// </summary>
    internal interface IHelper{
        TUpdatesT CreateUpdates(IOrderedEnumerable<TItemT> items);
        TItemT ItemFromFileInfo(FileInformation file);
    }

}
