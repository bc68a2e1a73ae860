/*
 * Static helpers for log colours, account-tagged log events, and wrapping an account's data key.
 * GetFixedKey encrypts the account GUID followed by the data key with AES-ECB, keyed by the
 * SHA-256 of the user key, and returns hex. TryGetDataKey reverses this, telling formats apart by
 * decoded length and falling back to a Blowfish-CBC format. CheckUserKey uses it only to test
 * whether a user key unlocks a fixed key. Buffers holding plaintext key material are zeroed in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Garmevan.StoragePlatform.Common.Properties;
using Newtonsoft.Json;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Encoding = System.Text.Encoding;
using Formatting = Renvinex.Utilities.Strings.Formatting;
using NLog.Config;
using NLog.Layouts;
using Microsoft.AspNetCore.Http;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Primitives;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using Renvinex.Utilities.Platform;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Garmevan.StoragePlatform.Common
{
    public class SPUtils
    {
        /// <summary>
        /// Matches on the level's name and returns the configured colour; Off, Invalid and any
        /// other name give 0.
        /// </summary>
        public static int GetLogColor(LogLevel logLevel)
        {
            switch (logLevel.Name)
            {
                case "Debug":
                    return Globals.BaseSettings.DebugColor;
                case "Trace":
                    return Globals.BaseSettings.TraceColor;
                case "Error":
                    return Globals.BaseSettings.ErrorColor;
                case "Fatal":
                    return Globals.BaseSettings.FatalColor;
                case "Info":
                    return Globals.BaseSettings.InfoColor;
                case "Warn":
                    return Globals.BaseSettings.WarnColor;
                case "Off":
                case "Invalid":
                default:
                    return 0; //no color code
            }
        }
        public static void LogMessage(ILogger logger, LogLevel level, int color, string groupName, string accountGuid, string accountName, string msg, params object[] values)
        {
            LogMessage(logger, level, color, groupName, accountGuid, accountName, null, msg, values);
        }

        public static void LogMessage(ILogger logger, LogLevel level, int color, string groupName, string accountGuid, string accountName, Exception exception, string msg, params object[] values)
        {
            // Checking first avoids building the event and its properties when the level is
            // filtered out.
            if (!logger.IsEnabled(level))
            {
                return;
            }

            LogEventInfo logEventInfo = new LogEventInfo(level, logger.Name, null, msg, values, exception);

            string accountDetails = string.Empty;
            if (!Formatting.IsNullOrEmpty(accountGuid))
            {
                logEventInfo.Properties[TaskLogContextKeys.AccountGuid] = accountGuid;
            }

            if (!Formatting.IsNullOrEmpty(groupName))
            {
                accountDetails = groupName;
            }

            // Group G with account A gives G, the separator, A and " - ". An account with no group
            // still starts with the separator. Neither gives an empty string, which is still
            // stored.
            if (!Formatting.IsNullOrEmpty(accountName))
            {
                accountDetails += Globals.GroupAccountSeparator + accountName;
            }

            if (accountDetails.Length > 0)
            {
                accountDetails += " - ";
            }

            logEventInfo.Properties[TaskLogContextKeys.Account] = accountDetails;
            logEventInfo.Properties["color"] = color;
            logger.Log(logEventInfo);
        }

        public static string GetFixedKey(string accountGuid, byte[] userKey, byte[] dataKey)
        {
            if (accountGuid == null)
            {
                throw new ArgumentNullException("accountGuid");
            }

            // Only 32- and 56-byte data keys are accepted; a null key or any other length throws
            // before a buffer is allocated.
            if (dataKey == null || (dataKey.Length != 32 && dataKey.Length != 56))
            {
                throw new ArgumentException(Resources.Invalid_data_key_length_for_account_x.FormatWith(accountGuid));
            }

            // The GUID's 16 bytes plus the key give 48 bytes for a 32-byte key, already three AES
            // blocks, and 72 bytes for a 56-byte key. The 72 becomes 80, five blocks, because
            // PaddingMode.None needs whole blocks.
            int keyLength = 16 + dataKey.Length;
            //if length is not a multiple of the AES block size, add another block half so it can get filled
            if (keyLength == 72)
            {
                keyLength = 80;
            }

            byte[] buffer = new byte[keyLength];
            try
            {
                // A malformed accountGuid throws FormatException here; the finally still wipes the
                // buffer.
                Guid guid = new Guid(accountGuid);
                Buffer.BlockCopy(guid.ToByteArray(), 0, buffer, 0, 16);
                Buffer.BlockCopy(dataKey, 0, buffer, 16, dataKey.Length);
                //fill block out
                if (keyLength == 80)
                {
                    buffer.FillWith(8, 72, 8);
                }

                // The SHA-256 of the user key is a 32-byte AES-256 key. The hex result is 96
                // characters for a 32-byte data key and 160 for a 56-byte one.
                byte[] lockSha256 = userKey.ToSHA256Hash();
                return Conversion.ToHex(buffer.EncryptWithAes(lockSha256, CipherMode.ECB, PaddingMode.None));
            }
            finally
            {
                buffer.FillWithZeroes();
            }
        }

        /// <summary>
        /// Checks the legacy fixed keys and also the SHA256-AES formatted keys
        /// </summary>
        public static bool TryGetDataKey(string fixedKey, string accountGuid, byte[] userKey, out byte[] dataKey, out bool legacyFormat)
        {
            dataKey = null;
            legacyFormat = false;
            // Null or empty input fails without throwing, and the outputs stay null and false.
            if (Formatting.IsNullOrEmpty(fixedKey))
            {
                return false;
            }

            try
            {
                var id = new Guid(accountGuid);

                byte[] keyBytes = null;
                try
                {
                    byte[] encryptedKey = Conversion.HexToBytes(fixedKey);
                    int encryptedKeyLength = encryptedKey.Length;
                    // The decoded length picks the format: 48 and 80 are the AES forms that
                    // GetFixedKey writes, and any other length is treated as legacy.
                    switch (encryptedKeyLength)
                    {
                        case 48: //format: id:dataKey
                            byte[] lockSha256 = userKey.ToSHA256Hash();
                            keyBytes = encryptedKey.DecryptWithAes(lockSha256, CipherMode.ECB, PaddingMode.None);
                            var accountGuid2 = new Guid(keyBytes.Range(0, 16));
                            // Comparing the decrypted GUID with the account's shows that the key
                            // belongs to this account and that userKey was correct, since a wrong
                            // key decrypts to unrelated bytes.
                            if (!id.Equals(accountGuid2))
                            {
                                return false;
                            }

                            dataKey = keyBytes.Range(16, 32);
                            return true;
                        case 80: //format: id:dataKey + block filling
                            lockSha256 = userKey.ToSHA256Hash();
                            keyBytes = encryptedKey.DecryptWithAes(lockSha256, CipherMode.ECB, PaddingMode.None);
                            var accountGuid3 = new Guid(keyBytes.Range(0, 16));
                            if (!id.Equals(accountGuid3))
                            {
                                return false;
                            }

                            // Takes the 56 key bytes after the GUID; the last 8 bytes, added as
                            // block filling, are ignored.
                            dataKey = keyBytes.Range(16, 56);
                            return true;
                        default:
                            // Set before decryption, so it can be true even when false is
                            // returned.
                            legacyFormat = true;
                            keyBytes = encryptedKey.DecryptWithBlowfishCBC(userKey);
                            // A correctly decrypted legacy key starts with the ASCII characters
                            // 111; the data key is everything after them.
                            if (Encoding.ASCII.GetString(keyBytes, 0, 3) != "111")
                            {
                                return false;
                            }

                            dataKey = keyBytes.Range(3);
                            return true;
                    }
                }
                finally
                {
                    // Wipes the decrypted buffer on every exit path, including the early returns
                    // and exceptions.
                    if (keyBytes != null)
                    {
                        keyBytes.FillWithZeroes();
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as a bad GUID, bad hex or a decryption error, counts as a key
                // that does not match.
                return false;
            }
        }


        /// <summary>
        /// True when userKey unlocks fixedKey for this account; the recovered key is discarded.
        /// </summary>
        public static bool CheckUserKey(string fixedKey, string accountGuid, byte[] userKey)
        {
            byte[] dataKey;
            bool legacyDataKey;
            return TryGetDataKey(fixedKey, accountGuid, userKey, out dataKey, out legacyDataKey);
        }

        public static Dictionary<string, byte[]> RemoveUserKeys(Dictionary<string, byte[]> cachedKeys)
        {
            // Builds a new dictionary that keeps only entries whose key is a GUID string; all
            // other entries are dropped.
            return cachedKeys.Where(x => x.Key.IsGuid()).ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
