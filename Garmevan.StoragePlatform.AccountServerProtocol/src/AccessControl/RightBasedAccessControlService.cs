/*
 * Decides whether the current caller may run a named RPC method. HasRequiredRight takes the call
 * context from the current HTTP request, or from Globals.CallContext when there is none, and
 * lowercases the method name. It then tests a fixed precedence: full admin, the calls open to
 * everyone, read-only, storage admin, group admin, and finally per-group rights for plain callers
 * on group.* and reports.* methods. Four instance lists hold the allowed names, and the
 * constructor appends ASXmlRpcService.AllGroupCalls to the group and storage admin lists. The
 * access manager and legacy mapper supply role rights, user rights and group id lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Rpc;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Renvinex.Authorization.AccessControl;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.AccessControl
{
    /// <summary>
    /// Implements both access control interfaces; the custom one only adds the three list
    /// properties, so a single instance can be used through either interface.
    /// </summary>
    public class RightBasedAccessControlService : ICustomRightBasedAccessControlService, IRightBasedAccessControlService
    {
        /// <summary>
        /// Source of the per-request call context; its HttpContext is null outside a request, which
        /// sends HasRequiredRight to the global fallback.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Provides role rights by role id, a user's rights keyed by group id, and the user's
        /// backup group names.
        /// </summary>
        private readonly IAccessManager       _accessManager;
        /// <summary>
        /// Resolves group ids from group names, numeric account ids and account GUID strings, for
        /// the plain-caller group.* checks.
        /// </summary>
        private readonly ILegacyMapper        _legacyMapper;

        /// <summary>
        /// View over the group admin list, including the group calls added in the constructor. It
        /// does not describe everything a group admin can do: HasRequiredRight also admits the
        /// calls open to everyone and any group.* or reports.* name, and a role id replaces all of
        /// these.
        /// </summary>
        public ReadOnlyCollection<string> AllowedCallsByGroupAdmin
        {
            get
            {
                // AsReadOnly wraps the live list rather than copying it, so callers see the
                // entries appended by the constructor but cannot change them.
                return _allowedCallsByGroupAdmin.AsReadOnly();
            }
        }

        /// <summary>
        /// View over the read-only list; read-only callers are also admitted to the calls open to
        /// everyone and to any reports.* name, but not to group.* names missing from this list.
        /// </summary>
        public ReadOnlyCollection<string> AllowedCallsByReadOnlyAdmin
        {
            get
            {
                return _allowedCallsByReadOnlyAdmin.AsReadOnly();
            }
        }

        /// <summary>
        /// View over the storage admin list, including the appended group calls; as with group
        /// admins, the prefix rules and role rights are applied in HasRequiredRight, not here.
        /// </summary>
        public ReadOnlyCollection<string> AllowedCallsByStorageAdmin
        {
            get
            {
                return _allowedCallsByStorageAdmin.AsReadOnly();
            }
        }

        /// <summary>
        /// Calls open to every caller that is not a full admin, checked before any role flag.
        /// Entries must be lowercase: the method name is lowercased and List.Contains compares
        /// strings ordinally, so an entry with capitals would never match.
        /// </summary>
        private readonly List<string> _allowedCallsByAll = new List<string>
                                                           {
                                                               "service.status",
                                                               "service.splogin",
                                                               "service.getgroups",
                                                               "service.getaccounts",
                                                               "service.getsubgroups",
                                                               "service.getusersrealtime",
                                                               "service.getgroupssettings",
                                                               "service.getgroupsinfo",
                                                               "service.changepassword",
                                                               "service.retrievefiles",
                                                               "reports.getstaticreports",
                                                               "service.getuserstore",
                                                               "service.adduserstore",
                                                               "service.edituserstore",
                                                               "service.removeuserstore"
                                                           };

        /// <summary>
        /// Calls a group admin without an assigned role may run in addition to the group.* and
        /// reports.* prefixes; the constructor extends it with ASXmlRpcService.AllGroupCalls.
        /// </summary>
        private readonly List<string> _allowedCallsByGroupAdmin = new List<string>
                                                                  {
                                                                      "service.getplugininformation",
                                                                      "service.addgroup",
                                                                      "service.addadmingroup",
                                                                      "service.getgroupsforuser",
                                                                      "service.getsubgroupsforuser",
                                                                      "service.removegroup",
                                                                      "service.getbackupgroupspermissions",
                                                                      "service.mailreport",
                                                                      "service.getactivationurl",
                                                                      "service.getuserdatalist",
                                                                      "service.getuserdatalistpaged",
                                                                      "service.modifypermissionsforbackupgroups",
                                                                      "service.moveuserstogroup",
                                                                      "service.moveuserstogroupwithplugins",
                                                                      "service.getuseraccess",
                                                                      "service.getclassicuseraccess",
                                                                      "service.gettenantuseraccess",
                                                                      "service.adduseraccess",
                                                                      "service.adduseraccess2",
                                                                      "service.adduseraccess3",
                                                                      "service.edituseraccess",
                                                                      "service.updateuseraccessbrands",
                                                                      "service.adduserstogroupsaccess",
                                                                      "service.removeusersfromgroupsaccess",
                                                                      "service.removeuseraccess",
                                                                      "service.getgroupaccess",
                                                                      "service.editgroupaccess",
                                                                      "service.addgroupaccess",
                                                                      "service.removegroupaccess",
                                                                      "service.addroleaccess",
                                                                      "service.editroleaccess",
                                                                      "service.getroleaccess",
                                                                      "service.addrightstoroleaccess",
                                                                      "service.removerightsfromroleaccess",
                                                                      "service.removeroleaccess",
                                                                      "service.getadminbackupgroups",
                                                                      "service.starttasks",
                                                                      "service.actionmalware",
                                                                      "system.listmethodsandhelp",
                                                                      "group.removegroup", //Because EnableCookieLogin uses this call and is performed by BEs.
                                                                      "group.addgroup",
                                                                      "group.moveaccounts" //Because moving an account is required in CRM
                                                                  };

        /// <summary>
        /// Read-only callers have no group.* prefix rule, so each group.* call they may run must
        /// appear here; reports.* calls are admitted by prefix instead. This list is used even when
        /// the context carries a role id.
        /// </summary>
        private readonly List<string> _allowedCallsByReadOnlyAdmin = new List<string>
                                                                     {
                                                                         "service.getplugininformation",
                                                                         "service.getgroupsforuser",
                                                                         "service.getsubgroupsforuser",
                                                                         "service.getbackupgroupspermissions",
                                                                         "service.mailreport",
                                                                         "service.getactivationurl",
                                                                         "service.getuserdatalist",
                                                                         "service.getuserdatalistpaged",
                                                                         "service.getuseraccess",
                                                                         "service.getclassicuseraccess",
                                                                         "service.gettenantuseraccess",
                                                                         "service.getgroupaccess",
                                                                         "service.getroleaccess",
                                                                         "service.getadminbackupgroups",
                                                                         "group.getrights",
                                                                         "group.getusersstoragedetails",
                                                                         "group.getuserssettings",
                                                                         "group.getplugininformation",
                                                                         "group.getavailablespace",
                                                                         "group.getfreespace",
                                                                         "group.getuserssettingsonfs",
                                                                         "group.getusersettings",
                                                                         "group.getuserdatalist",
                                                                         "group.getuserdatalistpaged",
                                                                         "group.getsettings",
                                                                         "group.getusers",
                                                                         "reports.getreportrequests"
                                                                     };

        /// <summary>
        /// Contains every entry of the group admin list plus server, storage pool, snapshot,
        /// integrity check and user move calls. Like that list, it is used only when no role id is
        /// set and is extended with the group calls.
        /// </summary>
        private readonly List<string> _allowedCallsByStorageAdmin = new List<string>
                                                                    {
                                                                        "service.getplugininformation",
                                                                        "service.addgroup",
                                                                        "service.addadmingroup",
                                                                        "service.getgroupsforuser",
                                                                        "service.getsubgroupsforuser",
                                                                        "service.removegroup",
                                                                        "service.getbackupgroupspermissions",
                                                                        "service.mailreport",
                                                                        "service.getactivationurl",
                                                                        "service.getuserdatalist",
                                                                        "service.getuserdatalistpaged",
                                                                        "service.modifypermissionsforbackupgroups",
                                                                        "service.moveusers",
                                                                        "service.moveuserstogroup",
                                                                        "service.moveuserstogroupwithplugins",
                                                                        "service.getuseraccess",
                                                                        "service.getclassicuseraccess",
                                                                        "service.gettenantuseraccess",
                                                                        "service.adduseraccess",
                                                                        "service.adduseraccess2",
                                                                        "service.adduseraccess3",
                                                                        "service.edituseraccess",
                                                                        "service.updateuseraccessbrands",
                                                                        "service.adduserstogroupsaccess",
                                                                        "service.removeusersfromgroupsaccess",
                                                                        "service.removeuseraccess",
                                                                        "service.getgroupaccess",
                                                                        "service.editgroupaccess",
                                                                        "service.addgroupaccess",
                                                                        "service.removegroupaccess",
                                                                        "service.addroleaccess",
                                                                        "service.editroleaccess",
                                                                        "service.getroleaccess",
                                                                        "service.addrightstoroleaccess",
                                                                        "service.removerightsfromroleaccess",
                                                                        "service.removeroleaccess",
                                                                        "service.getadminbackupgroups",
                                                                        "service.getstoragepoolservers",
                                                                        "service.getfileservers",
                                                                        "service.getstorageservers",
                                                                        "service.starttasks",
                                                                        "system.listmethodsandhelp",
                                                                        "service.getmirrorservers",
                                                                        "service.getvariablevalues",
                                                                        "service.getslaveservers",
                                                                        "service.addgroupinfo",
                                                                        "service.initintegritycheck",
                                                                        "service.addfileserver",
                                                                        "service.updatestorageserver",
                                                                        "service.removefileserver",
                                                                        "service.snapshotrestore",
                                                                        "service.updateusersfsip",
                                                                        "service.backupsnapshotimport",
                                                                        "service.actionmalware",
                                                                        "group.removegroup", //Because EnableCookieLogin uses this call and is performed by BEs.
                                                                        "group.addgroup",
                                                                        "group.moveaccounts" //Because moving an account is required in CRM
                                                                    };

        #region Constructor

        /// <summary>
        /// Stores the collaborators and appends ASXmlRpcService.AllGroupCalls to the group and
        /// storage admin lists. The lists are instance fields, so each new instance starts from the
        /// literal entries and gets the group calls once; the read-only list is left unchanged.
        /// </summary>
        public RightBasedAccessControlService(IHttpContextAccessor httpContextAccessor, IAccessManager accessManager, ILegacyMapper legacyMapper)
        {
            _httpContextAccessor = httpContextAccessor;
            _accessManager       = accessManager;
            _legacyMapper        = legacyMapper;

            _allowedCallsByGroupAdmin.AddRange(ASXmlRpcService.AllGroupCalls);
            _allowedCallsByStorageAdmin.AddRange(ASXmlRpcService.AllGroupCalls);
        }

        #endregion

        /// <summary>
        /// Return true if the current call context has the required right to run the requested call.
        /// </summary>
        /// <param name="right">method name to verify</param>
        /// <param name="actionArguments">arguments that were used in the method call from an API</param>
        public bool HasRequiredRight(string right, ReadOnlyDictionary<string, object> actionArguments)
        {
            // Prefers the context attached to the current request. When there is no request, or
            // the request yields no context, Globals.CallContext is used; at least one of them
            // must be non-null, because the property reads below dereference it.
            CallContext callContext = _httpContextAccessor.HttpContext?.GetCallContext();
            if (callContext == null)
            {
                callContext = Globals.CallContext;
            }

            // right must not be null. Lowercasing makes matching case-insensitive against the
            // lowercase lists: for example, "Service.Status" becomes "service.status" and passes
            // the open list below.
            string      methodNameLowerCase = right.ToLowerInvariant();            

            // A full admin passes every name, including names that are in no list, and no further
            // check runs.
            if (callContext.Admin)
            {
                return true;
            }

            // Checked before the role flags, so read-only, storage admin, group admin and plain
            // callers all get these calls.
            if (_allowedCallsByAll.Contains(methodNameLowerCase))
            {
                return true;
            }

            // Read-only wins over the admin flags checked after it, so a context with both
            // ReadOnly and StorageAdmin set gets only read-only rules. Example: "group.getusers"
            // is allowed through the list, while "group.addgroup" is refused because this branch
            // has no group.* prefix rule.
            if (callContext.ReadOnly)
            {
                return methodNameLowerCase.StartsWith("reports.") || _allowedCallsByReadOnlyAdmin.Contains(methodNameLowerCase);
            }
            // Checked before GroupAdmin, so a context with both flags is treated as a storage
            // admin.
            if (callContext.StorageAdmin)
            {
                // With a role assigned, the role's rights are the only rule: a name missing from
                // them is refused even if it starts with "group." or appears in the storage admin
                // list.
                if (callContext.RoleId != null)
                {
                    return _accessManager.GetAccessRoleRights((int)callContext.RoleId).Contains(methodNameLowerCase);
                }

                // Without a role, any group.* or reports.* name passes by prefix, for example
                // "group.getsettings"; other names must be in the storage admin list.
                return methodNameLowerCase.StartsWith("group.") || methodNameLowerCase.StartsWith("reports.") || _allowedCallsByStorageAdmin.Contains(methodNameLowerCase);
            }

            // Same shape as the storage admin branch but with the smaller group admin list, so
            // names present only in the storage admin list are refused here.
            if (callContext.GroupAdmin)
            {
                // A role again replaces both the list and the prefix rules.
                if (callContext.RoleId != null)
                {
                    return _accessManager.GetAccessRoleRights((int)callContext.RoleId).Contains(methodNameLowerCase);
                }

                return methodNameLowerCase.StartsWith("group.") || methodNameLowerCase.StartsWith("reports.") || _allowedCallsByGroupAdmin.Contains(methodNameLowerCase);
            }

            // Remaining callers hold no role flag. Only group.* and reports.* names can be granted
            // to them, through their per-group rights; every other name falls through to the final
            // false.
            if (methodNameLowerCase.StartsWith("group."))
            {
                //If user is not admin, not storageadmin and the method is from the group namespace then do additional permission checks
                string groupName = null;
                // The target group is resolved from the call arguments in this order: groupId,
                // groupName, accountIdOrGuid, accountGuid, accountId. Each later source is tried
                // only while groupId is still null, so the first source that yields an id wins.
                Int32? groupId = null;

                if (actionArguments.TryGetValue("groupName", out var groupNameProperty))
                {
                    // A groupName argument that is not a string leaves groupName null. The name is
                    // kept even when the id comes from groupId, because the plugin information
                    // fallback below compares it.
                    groupName = groupNameProperty as string;
                }

                if (actionArguments.TryGetValue("groupId", out var groupIdProperty))
                {
                    try
                    {
                        // Conversion failures such as non-numeric text, an unsupported type or
                        // overflow are swallowed, leaving groupId null so the next sources are
                        // tried. A null argument value converts to 0 rather than failing, so it
                        // resolves to group 0 and stops the fallback.
                        groupId = Convert.ToInt32(groupIdProperty);
                    }
                    catch (Exception)
                    {
                        // Ignore exception
                    }
                }

                if (groupId == null && !String.IsNullOrEmpty(groupName))
                {
                    // If this lookup yields null, the account arguments are tried next.
                    groupId = _legacyMapper.GetGroupId(groupName);
                }

                if (groupId == null && actionArguments.TryGetValue("accountIdOrGuid", out var accountIdOrGuidProperty))
                {
                    String accountIdOrGuid = accountIdOrGuidProperty as string;
                    // A value that parses as an integer is treated as an account id, so "1234"
                    // goes to GetCachedAccountIdentity(1234); anything else, such as a GUID
                    // string, goes to GetAccountParams. A non-string value becomes null, fails the
                    // parse and takes the second path.
                    if (int.TryParse(accountIdOrGuid, out int accountId))
                    {
                        groupId = _legacyMapper.GetCachedAccountIdentity(accountId)?.GroupId;
                    }
                    else
                    {
                        groupId = _legacyMapper.GetAccountParams(accountIdOrGuid)?.GroupId;
                    }
                }

                if (groupId == null && actionArguments.TryGetValue("accountGuid", out var accountGuidProperty))
                {
                    groupId = _legacyMapper.GetAccountParams(accountGuidProperty as string)?.GroupId;
                }

                // Unlike groupId, this conversion is not guarded, so an accountId value that
                // cannot be converted throws out of HasRequiredRight instead of denying. It
                // converts with the invariant culture.
                if (groupId == null && actionArguments.TryGetValue("accountId", out var accountIdProperty))
                {
                    groupId = _legacyMapper.GetCachedAccountIdentity(Convert.ToInt32(accountIdProperty, CultureInfo.InvariantCulture))?.GroupId;
                }

                // When no source yields a group id, nothing is granted and the method falls
                // through to false.
                if (groupId != null)
                {
                    // Maps each group id to the method names the user may call on that group.
                    Dictionary<int, List<string>> userRightsOnGroups = _accessManager.GetAccessUserRights((int)callContext.UserId);

                    // ContainsKey guards the indexer, which would throw for a group with no rights
                    // entry. Example: with rights {12: ["group.getusers"]}, a call to
                    // group.getusers with groupId 12 returns true.
                    if (userRightsOnGroups.ContainsKey((int)groupId) && userRightsOnGroups[(int)groupId].Contains(methodNameLowerCase))
                    {
                        return true;
                    }
                    // Fallback for plugin information only: the caller may read it for the group
                    // given in groupName when that name is among their backup groups, compared
                    // case-insensitively. It is reached only after a group id was resolved, and a
                    // groupId argument alone does not satisfy it.
                    if (methodNameLowerCase.Equals("group.getplugininformation"))
                    {
                        // With no usable groupName there is nothing to compare, so the call is
                        // refused.
                        if (groupName.IsNullOrWhiteSpace())
                        {
                            return false;
                        }

                        string[] userGroups = _accessManager.GetAccessUserBackupGroupNames(callContext);
                        return userGroups.Any(group => String.Equals(group, groupName, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            else if (methodNameLowerCase.StartsWith("reports."))
            {
                //If user is not admin, not storageadmin and the method is from the reports namespace then do additional permission checks                
                Dictionary<int, List<string>> userRightsOnGroups = _accessManager.GetAccessUserRights((int)callContext.UserId);
                // Reports need no group argument: the call passes when the name is granted on any
                // of the user's groups, so rights {3: [], 7: ["reports.x"]} admit reports.x.
                if (userRightsOnGroups.Values.Any(group => group.Contains(methodNameLowerCase)))
                {
                    return true;
                }
            }

            // Default deny for callers whose checks above did not grant the call.
            return false;
        } 
        
    }
}
