/*
 * Helpers that validate file name parts and read a folder name from an update file's path;
 * failures throw with a localized message.
 */
using NLog;
using Garmevan.StoragePlatform.Common.Properties;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using System;
using System.IO;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    internal static class ExtractUpdaterFileUtils
    {
        internal static string ExtractPrefixedPart(in string partName, char requiredPrefix, int minimumLengthIncludingPrefix, in string input)
        {
            // Length is checked first so input[0] exists whenever the minimum is at least 1. For
            // example, prefix 'v' with minimum 2 turns "v12" into "12" and rejects "v".
            ValidateMinimumFieldLength(partName, minimumLengthIncludingPrefix, input);

            var firstCharacter = input[0];
            if (firstCharacter != requiredPrefix)
            {
                throw new Exception(
                    string.Format(Resources.Update_Filename_part__0__requires_prefix__1_, partName,
                        requiredPrefix));
            }

            return input.Substring(1);
        }

        internal static string ValidateMinimumFieldLength(string fieldName, int minimumLength, in string field)
        {
            if (field.Length < minimumLength)
            {
                throw new Exception(
                    string.Format(Resources.Update_Filename_part__0__requires_minimum_length__1_, fieldName,
                        minimumLength));
            }

            return field;
        }

        internal static string GetParentFolderName(this FileInformation file, int level = 0)
        {
            var directories = file.FullPath.Split(Path.DirectorySeparatorChar);
            // With '/' as separator, "/u/java/8/jre.zip" splits into five parts; level 0 picks
            // index 3, "8", and level 1 picks "java".
            var index = directories.Length - (2 + level); // For file names (1) & 0 based indexing(1)

            // A path with too few parts for the requested level gives null instead of throwing.
            if (index < 0)
                return null;

            return directories[index];
        }
    }
}
