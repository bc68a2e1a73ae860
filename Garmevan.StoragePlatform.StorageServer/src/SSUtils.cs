/*
 * Storage-server helpers for reading an account's data key, comparing version tables between two
 * servers and testing a server's free space against its configured minimum. Each helper reports
 * failure through its bool result. CompareSupportedVersions and CheckDiskSpace also return a
 * message explaining the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.Common;
using Renvinex.Utilities;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    public class SSUtils : SPUtils
    {
        public static bool TryGetDataKey(string accountGuid, byte[] userKey, out byte[] dataKey, string accountDir = null)
        {
            dataKey = null;

            // Without an explicit directory, the account manager created by SSFactory resolves it
            // from the GUID.
            if (accountDir == null)
            {
                accountDir = SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);
            }

            if (!Directory.Exists(accountDir))
            {
                return false;
            }

            var settingsPath = accountDir.CombinePath("Settings.txt");
            if (!File.Exists(settingsPath))
            {
                return false;
            }

            // This is reached only when Settings.txt exists, so GetOrCreate loads it here. The
            // stored FixedKey and the user key go to the base overload, whose second output is
            // discarded.
            var accountSettings = AccountSettings.GetOrCreate(settingsPath, accountGuid);

            return TryGetDataKey(accountSettings.FixedKey, accountGuid, userKey, out dataKey, out _);
        }

        public static bool CompareSupportedVersions(Dictionary<string, string> source, Dictionary<string, string> target,
            IEnumerable<string> keysToCompare, out string message)
        {
            // An empty key list returns true with an empty message.
            foreach (var key in keysToCompare)
            {
                // A key missing from the target or the source fails the comparison.
                if (!target.ContainsKey(key) || !source.ContainsKey(key))
                {
                    message = string.Format("Could not find a reference to {0} version", key);
                    return false;
                }

                // Move protocol always needs to be the same.
                if ((key == "MoveProtocol" && target[key] != source[key]) || new Version(target[key]) < new Version(source[key]))
                {
                    message = string.Format("{0} version not supported. Source version is {1} and target version is {2}", key, source[key], target[key]);
                    return false;
                }
            }

            message = string.Empty;
            return true;
        }

        public static bool CheckDiskSpace(ISSDataService storageServer, string storageServerName, out string output)
        {
            // GetDataStorageStatus also lists upgrade folders and may log disk warnings, but only
            // its free space and minimum are used here.
            var diskSpace = storageServer.GetDataStorageStatus();
            // FreeSpace is the sum over all storage volumes, so the minimum is compared with the
            // combined figure. Free space exactly equal to the minimum passes.
            var freeSpace = diskSpace.FreeSpace;
            var volumeMinFreeSpace = diskSpace.StorageVolumeMinFreeSpace;

            // Make sure we have enough space to backup on the target
            if (freeSpace < volumeMinFreeSpace)
            {
                var message =
                    $"Storage server '{storageServerName}' has reached the minimum free space threshold of {volumeMinFreeSpace.ToSizeStringTrimmed(true)}";
                output = message;
                return false;
            }

            output = string.Empty;
            return true;
        }
    }
}
