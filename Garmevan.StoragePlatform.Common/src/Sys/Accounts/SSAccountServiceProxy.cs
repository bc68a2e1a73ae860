/*
 * Wraps the account service calls as HTTP requests under "/sys/accounts/", turning each method
 * call into one request and its typed reply. Each method builds a relative URI and opens a pending
 * request with InitiateRequest inside a using block, so the connection is released when the method
 * returns. It then reads the response and deserializes the typed result when there is one. Where a
 * body is needed, the DTO is passed to Serialize before InitiateRequest is called, and that order
 * is needed for the data to go out with the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common.Sys.Accounts
{
    /// <summary>
    /// Proxy for account system services; every relative path resolves under "/sys/accounts/".
    /// </summary>
    public class SSAccountServiceProxy : BaseProxy, ISSAccountService
    {
        /// <summary>
        /// The base path is fixed, so callers choose only the host, port, credentials and whether
        /// SSL is used.
        /// </summary>
        public SSAccountServiceProxy(string hostName, int port, string userName, string password, bool useSsl = true) 
            : base("/sys/accounts/", hostName, port, userName, password, useSsl)
        {
        }

        public bool CommsTestFlag { get; set; }

        /// <summary>
        /// The request is made Unbounded because the folder list has no fixed size.
        /// </summary>
        public List<string> GetFolders(string path, string searchPattern, SearchOption option)
        {
            // All three values are URL-encoded, and the enum goes by its name:
            // SearchOption.AllDirectories is sent as "option=AllDirectories".
            string uri = "folders?path=" + WebUtility.UrlEncode(path) + "&searchpattern=" + WebUtility.UrlEncode(searchPattern) + "&option=" + WebUtility.UrlEncode(option.ToString());
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, uri, processing: SPHttpRequestMode.Unbounded))
            {
                SPHttpResult resp = req.GetResponse();

                return resp.Deserialize<List<string>>();
            }
        }

        public SPResponseCode UpdateAccountSettings(Dictionary<string, string> settings, byte[] userKey)
        {
            // The settings dictionary and the key travel together in one body, so both reach the
            // server in the same PUT.
            AccountSettingsAndKey dto = new AccountSettingsAndKey { Settings = settings, Key = userKey };

            // The settings and key are serialized before the request is initiated so that they go
            // out as its body.
            Serialize(dto);

            // The target URL needs the "AccountGuid" entry from the settings; without it no
            // request is sent and ServerCommsError is returned.
            if (settings.TryGetValue("AccountGuid", out string accountGuid))
            {
                // The GUID read from the settings is appended unchanged as the last path segment,
                // for example "settings/" followed by that value.
                using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "settings/" + accountGuid, filtering: Globals.BaseSettings.FilterVerboseDependencies))
                {
                    SPHttpResult resp = req.GetResponse();

                    return resp.Deserialize<SPResponseCode>();
                }
            }
            else
            {
                return SPResponseCode.ServerCommsError;
            }
        }

        /// <summary>
        /// The array is serialized as the PUT body, and the response is read only to complete the
        /// exchange; nothing is returned.
        /// </summary>
        public void UpdateAccountsSettings(string[] settings)
        {
            Serialize(settings);

            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "settings"))
            {
                req.GetResponse();
            }
        }

        public void SetAccountGuids(string nameGuidLookup)
        {
            // The whole lookup string is URL-encoded into a single query parameter, so any
            // separators inside it reach the server intact.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "guids?nameguidlookup=" + WebUtility.UrlEncode(nameGuidLookup)))
            {
                req.GetResponse();
            }
        }

        public void UpdateAccount(CallContext callContext, string accountGuid, byte[] dataKey, string settings, string localSettings)
        {
            // The two settings strings and the data key are bundled into one DTO, which becomes
            // the PUT body for "update/" plus the account GUID.
            AccountSettingsStrings dto = new AccountSettingsStrings { Settings = settings, LocalSettings = localSettings, Key = dataKey };

            Serialize(dto);

            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "update/" + accountGuid, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                req.GetResponse();
            }
        }

        public List<string> GetMirrorAccounts(CallContext callContext)
        {
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "mirrored"))
            {
                SPHttpResult resp = req.GetResponse();

                return resp.Deserialize<List<string>>();
            }
        }

        public List<DateTime> GetBackupDates(string account)
        {
            // The account name is URL-encoded, so a name containing a space is sent with "+" in
            // its place.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "backupdates/" + WebUtility.UrlEncode(account)))
            {
                SPHttpResult resp = req.GetResponse();

                return resp.Deserialize<List<DateTime>>();
            }
        }

        public MirrorAccountStatus GetAccountStatus(string account)
        {
            // Unlike the other GETs here, this call adds the XML Accept header and the
            // verbose-dependency filter.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "status/" + WebUtility.UrlEncode(account), headers: xmlAcceptHeader, filtering: Globals.BaseSettings.FilterVerboseDependencies))
            {
                SPHttpResult resp = req.GetResponse();

                return resp.Deserialize<MirrorAccountStatus>();
            }
        }

        public IEnumerable<string> GetLegacyAccounts()
        {
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.GET, "legacy"))
            {
                SPHttpResult resp = req.GetResponse();

                // The declared return type is IEnumerable, but the value is deserialized as a
                // List<string>.
                return resp.Deserialize<List<string>>();
            }
        }

        public void MoveAccount(string storageServer, string account)
        {
            // account is put into the path without encoding while storageServer is encoded, so
            // account names must be path-safe.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "move/" + account + "?storageserver=" + WebUtility.UrlEncode(storageServer)))
            {
                req.GetResponse();
            }
        }

        public void DeleteAccount(string account)
        {
            // The escaped account string is the whole relative path, so an empty value would target
            // "/sys/accounts/" itself.
            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.DELETE, Uri.EscapeDataString(account)))
            {
                req.GetResponse();
            }
        }

        public SPResponseCode ChangeAccountKey(string accountGuid, byte[] oldKey, byte[] oldKey2, byte[] newKey)
        {
            // Both old keys and the new key go in the body, and only the account GUID appears in
            // the path "key/" plus its value.
            ChangeAccountKey dto = new ChangeAccountKey
            {
                oldKey = oldKey,
                oldKey2 = oldKey2,
                newKey = newKey
            };

            // Serialize is called before the try block below, so only exceptions raised from
            // InitiateRequest onward are caught by it.
            Serialize(dto);

            // Every failure, including serialization and HTTP errors, is collapsed into
            // ServerCommsError.
            try
            {
                using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "key/" + accountGuid))
                {
                    SPHttpResult resp = req.GetResponse();

                    return resp.Deserialize<SPResponseCode>();
                }
            }
            catch (Exception)
            {
                // Any exception caught here is turned into this code, so callers cannot tell a
                // network failure from a bad reply.
                return SPResponseCode.ServerCommsError;
            }
        }
    }
}
