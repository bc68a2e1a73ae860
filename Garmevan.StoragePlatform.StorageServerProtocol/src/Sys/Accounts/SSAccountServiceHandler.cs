/*
 * Routes account REST requests to an ISSAccountService and writes each result into the response. A
 * DELETE takes the first request level as the account GUID. Other methods take the first level as
 * the operation name and the second level, if it is a GUID, as the account. Branches that lack
 * required input set 400 and still return true; only an unknown operation returns false, with 404.
 * CommsTest sets CommsTestFlag on the wrapped service, calls each operation through a proxy to
 * localhost, then clears the flag and returns one PASSED or FAILED line per call.
 */
namespace Garmevan.StoragePlatform.StorageServerProtocol.Sys.Accounts {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Garmevan.StoragePlatform.Comm.Sys.Accounts;
    using Garmevan.StoragePlatform.Common;
    using Garmevan.StoragePlatform.Common.BackupClient;
    using Garmevan.StoragePlatform.Common.DataContracts;
    using Garmevan.StoragePlatform.Common.Interface;
    using Garmevan.StoragePlatform.Common.Web;
    using Garmevan.StoragePlatform.StorageServer.Structs;
    using Renvinex.Utilities;
    using Renvinex.Utilities.Collections;
    using Renvinex.Utilities.Strings;
    using IO = System.IO;
    using StringComparer = System.StringComparer;

    /// <summary>
    /// IRestHandler implementation for StorageServer account related operations.
    /// </summary>
    public class SSAccountServiceHandler : IRestHandler {
        /// <summary>
        /// Injected service that receives every routed call; CommsTest also toggles its
        /// CommsTestFlag.
        /// </summary>
        private readonly ISSAccountService accountService;

        /// <summary>
        /// Initializes a new instance of the <see cref="SSAccountServiceHandler"/> class.
        /// </summary>
        /// <param name="accountService">ISSAccountService instance.</param>
        public SSAccountServiceHandler(ISSAccountService accountService) {
            this.accountService = accountService;
        }

        /// <inheritdoc/>
        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse) {
            // Reset first, so branches that never call Serialize (DELETE, guids, move, update,
            // bulk settings) leave no content type or body.
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;
            // The request must have at least one level, because index 0 is read before any check.
            var requestPath = httpRequest.RequestLevels[0];
            // Empty means "no account"; branches that need an account test it with IsNullOrEmpty
            // and answer 400.
            var accountGuid = string.Empty;
            if (httpRequest.HttpMethod == "DELETE") {
                // For DELETE the first level itself is the account, and it is not checked with
                // IsGuid: DELETE "abc" reaches DeleteAccount("abc") and gets 204.
                accountGuid = requestPath;
                if (accountGuid.IsNullOrEmpty()) {
                    httpResponse.StatusCode = 400;
                } else {
                    this.accountService.DeleteAccount(accountGuid);
                    httpResponse.StatusCode = 204;
                }
            } else {
                // A second level is used only if it parses as a GUID, so "status/xyz" leaves
                // accountGuid empty and the status branch answers 400.
                if (httpRequest.RequestLevels.Length > 1 && httpRequest.RequestLevels[1].IsGuid()) {
                    accountGuid = httpRequest.RequestLevels[1];
                }

                // A null BaseSettings counts as false, so telemetry stays on.
                var filterVerbose = Globals.BaseSettings?.FilterVerboseDependencies ?? false;
                switch (requestPath) {
                    case "commstest":
                        httpResponse.Serialize(this.CommsTest(callContext), "text/plain;");
                        break;
                    case "folders":
                        // All three query parameters must be present, and "option" must parse
                        // case-insensitively as SearchOption: "alldirectories" gives
                        // AllDirectories, while "deep" gives 400.
                        if (!httpRequest.QueryParams.ContainsKey("path") ||
                            !httpRequest.QueryParams.ContainsKey("searchpattern") ||
                            !httpRequest.QueryParams.ContainsKey("option") ||
                            !Enum.TryParse(httpRequest.QueryParams.GetValueOrDefault("option"), true, out IO.SearchOption option)) {
                            httpResponse.StatusCode = 400;
                        } else {
                            var folders = this.accountService.GetFolders(
                                httpRequest.QueryParams.GetValueOrDefault("path"),
                                httpRequest.QueryParams.GetValueOrDefault("searchpattern"),
                                option);
                            httpResponse.Serialize(folders, httpRequest.Accept);
                        }

                        break;
                    case "settings":
                        // With no account in the path, the body is a string array of settings for
                        // many accounts and no body is returned. With an account, the body carries
                        // settings plus key, and the service's response code is serialized back.
                        if (accountGuid.IsNullOrEmpty()) {
                            var settings = httpRequest.Deserialize<string[]>();
                            this.accountService.UpdateAccountsSettings(settings);
                            if (filterVerbose) {
                                // set this flag to disable telemetry logging
                                httpRequest.HideTelemetry = true;
                            }
                        } else {
                            var settingsAndKey = httpRequest.Deserialize<AccountSettingsAndKey>();
                            var responseCode = this.accountService.UpdateAccountSettings(settingsAndKey.Settings, settingsAndKey.Key);
                            httpResponse.Serialize(responseCode, httpRequest.Accept);
                            if (filterVerbose) {
                                // set this flag to disable telemetry logging
                                httpRequest.HideTelemetry = true;
                            }
                        }

                        break;
                    case "guids":
                        // The lookup string is passed to the service as received, with no parsing
                        // here.
                        if (!httpRequest.QueryParams.ContainsKey("nameguidlookup")) {
                            httpResponse.StatusCode = 400;
                        } else {
                            this.accountService.SetAccountGuids(httpRequest.QueryParams.GetValueOrDefault("nameguidlookup"));
                        }

                        break;
                    case "update":
                        if (accountGuid.IsNullOrEmpty()) {
                            httpResponse.StatusCode = 400;
                        } else {
                            // The body supplies key, settings and local settings; nothing is
                            // serialized back, so success is the status already set, with no body.
                            var keyAndSettings = httpRequest.Deserialize<AccountSettingsStrings>();
                            this.accountService.UpdateAccount(callContext, accountGuid, keyAndSettings.Key, keyAndSettings.Settings, keyAndSettings.LocalSettings);
                            if (filterVerbose) {
                                // set this flag to disable telemetry logging
                                httpRequest.HideTelemetry = true;
                            }
                        }

                        break;
                    case "mirrored":
                        httpResponse.Serialize(this.accountService.GetMirrorAccounts(callContext), httpRequest.Accept);
                        break;
                    case "legacy":
                        httpResponse.Serialize(this.accountService.GetLegacyAccounts(), httpRequest.Accept);
                        break;
                    case "backupdates":
                        if (accountGuid.IsNullOrEmpty()) {
                            httpResponse.StatusCode = 400;
                        } else {
                            httpResponse.Serialize(this.accountService.GetBackupDates(accountGuid), httpRequest.Accept);
                        }

                        break;
                    // The braces only scope the local "status" variable to this case.
                    case "status": {
                            if (accountGuid.IsNullOrEmpty()) {
                                httpResponse.StatusCode = 400;
                            } else {
                                var status = this.accountService.GetAccountStatus(accountGuid);
                                httpResponse.Serialize(status, httpRequest.Accept);
                                if (filterVerbose) {
                                    // set this flag to disable telemetry logging
                                    httpRequest.HideTelemetry = true;
                                }
                            }

                            break;
                    }
                    case "move":
                        // Both the account GUID and the target "storageserver" query value are
                        // required; either one missing gives 400.
                        if (accountGuid.IsNullOrEmpty() || !httpRequest.QueryParams.ContainsKey("storageserver")) {
                            httpResponse.StatusCode = 400;
                        } else {
                            this.accountService.MoveAccount(httpRequest.QueryParams.GetValueOrDefault("storageserver"), accountGuid);
                        }

                        break;
                    case "key":
                        // Only PUT is accepted here; a GET on "key/{guid}" gets 400 even with a
                        // valid account.
                        if (accountGuid.IsNullOrEmpty() || httpRequest.HttpMethod != "PUT") {
                            httpResponse.StatusCode = 400;
                        } else {
                            var changeAccountKey = httpRequest.Deserialize<ChangeAccountKey>();
                            // The body's two old keys and the new key are passed in that order,
                            // and the service's response code is serialized back.
                            var responseCode = this.accountService.ChangeAccountKey(accountGuid, changeAccountKey.oldKey, changeAccountKey.oldKey2, changeAccountKey.newKey);
                            httpResponse.Serialize(responseCode, httpRequest.Accept);
                        }

                        break;
                    // This is the only branch that returns false; every other branch, including
                    // 400 results, returns true.
                    default:
                        httpResponse.StatusCode = 404;
                        httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Simple communications test method.
        /// </summary>
        /// <param name="callContext">Call Context.</param>
        /// <returns>Returns a struct with the results of the communications test.</returns>
        public string CommsTest(CallContext callContext) {
            // set the test flag to true
            // all tests will ignore the parameters and return the test guid in the appropriate format
            this.accountService.CommsTestFlag = true;
            // Collects one line per tested operation; the text is returned as plain text by the
            // "commstest" branch.
            var response = new StringBuilder();

            response.AppendLine("Testing calls on ISSAccountService");
            // The proxy goes over HTTP to this server's public port with admin credentials, so
            // each call takes the full request path instead of calling accountService directly.
            using (var accountServiceProxy = SPProxyFactory.Instance.GetProxy<ISSAccountService>("localhost", Globals.BaseSettings.PublicPort, "admin", Globals.BaseSettings.AdminPass, true)) {
                // Each call has its own try/catch, so a failing operation adds a FAILED line with
                // the exception message and the remaining calls still run.
                try {
                    // The PASSED line includes whatever the proxied ChangeAccountKey returns.
                    response.AppendLine("ChangeAccountKey(string,byte[],byte[]) PASSED: " + accountServiceProxy.ChangeAccountKey(Constants.TestGuid, "oldkey".ToUtf8(), "oldkey2".ToUtf8(), "newkey".ToUtf8()));
                } catch (Exception ex) {
                    response.AppendLine("ChangeAccountKey(string,byte[],byte[]) FAILED: " + ex.Message);
                }

                try {
                    accountServiceProxy.DeleteAccount(Constants.TestGuid);
                    response.AppendLine("DeleteAccount(string) PASSED");
                } catch (Exception ex) {
                    response.AppendLine("DeleteAccount(string) FAILED: " + ex.Message);
                }

                try {
                    accountServiceProxy.UpdateAccountSettings(new Dictionary<string, string> { { "AccountGuid", Constants.TestGuid } }, "password".ToUtf8());
                    response.AppendLine("UpdateAccountSettings(Dictionary<string, string>, byte[]) PASSED");
                } catch (Exception ex) {
                    response.AppendLine("UpdateAccountSettings(Dictionary<string, string>, byte[]) FAILED: " + ex.Message);
                }

                try {
                    accountServiceProxy.UpdateAccountsSettings(new[] { "AccountGuid=" + Constants.TestGuid });
                    response.AppendLine("UpdateAccountsSettings(string[]) PASSED");
                } catch (Exception ex) {
                    response.AppendLine("UpdateAccountsSettings(string[]) FAILED: " + ex.Message);
                }

                try {
                    var mirroredAccounts = accountServiceProxy.GetMirrorAccounts(callContext);
                    // Counts are printed instead of contents, to show the result deserialized.
                    response.AppendLine("GetMirrorAccounts() PASSED: Accounts=" + mirroredAccounts.Count);
                } catch (Exception ex) {
                    response.AppendLine("GetMirrorAccounts() FAILED: " + ex.Message);
                }

                try {
                    var backupDates = accountServiceProxy.GetBackupDates(Constants.TestGuid);
                    response.AppendLine("GetBackupDates(string) PASSED: dates=" + backupDates.Count);
                } catch (Exception ex) {
                    response.AppendLine("GetBackupDates(string) FAILED: " + ex.Message);
                }

                try {
                    var accountStatus = accountServiceProxy.GetAccountStatus(Constants.TestGuid);
                    response.AppendLine("GetAccountStatus(string) PASSED: AccountVer=" + accountStatus.AccountVer);
                } catch (Exception ex) {
                    response.AppendLine("GetAccountStatus(string) FAILED: " + ex.Message);
                }

                try {
                    accountServiceProxy.MoveAccount("server:port", Constants.TestGuid);
                    response.AppendLine("MoveAccount(string, string) PASSED");
                } catch (Exception ex) {
                    response.AppendLine("MoveAccount(string,string) FAILED: " + ex.Message);
                }

                try {
                    accountServiceProxy.SetAccountGuids("name=" + Constants.TestGuid);
                    response.AppendLine("SetAccountGuids(string) PASSED");
                } catch (Exception ex) {
                    response.AppendLine("SetAccountGuids(string) FAILED: " + ex.Message);
                }

                try {
                    accountServiceProxy.UpdateAccount(callContext, Constants.TestGuid, "password".ToUtf8(), "AccountGuid=" + Constants.TestGuid, "AccountType=Backup");
                    response.AppendLine("UpdateAccount(string, byte[],string,string) PASSED");
                } catch (Exception ex) {
                    response.AppendLine("UpdateAccount(string, byte[],string,string) FAILED: " + ex.Message);
                }
            }

            // Cleared after the proxy is disposed, so ordinary requests handled afterwards are
            // processed normally.
            this.accountService.CommsTestFlag = false;
            return response.ToString();
        }
    }
}
