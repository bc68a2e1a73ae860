/*
 * Carries a user's access rights together with server licensing flags, protocol versions, report
 * lists and capability names as an XML-RPC struct whose public fields map by name to its members.
 * The Ignore mapping action lets a response that omits a member still deserialize, leaving that
 * field at its default (null, false or 0).
 */
using System;
using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.Common.Structs
{
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccessRights
    {
        public string userName;
        public bool admin;
        public bool groupAdmin;
        public bool readonlyGroupAdmin;
        public bool storageAdmin;
        public bool checkRights;
        public string[] rights;
        public string rootGroup;
        public int? rootGroupId;
        public DateTime rsexpiry;
        public string rsip;
        public string rsBaseUrl;
        public bool rslicenced;
        public bool vrlicenced;
        public bool lrlicenced;
        public bool slave;
        public bool mirror;
        public string Version;
        public string[] views;
        public string[] brands;
        public int asProtocolVersion;
        public int gen3ProtocolVersion;
        public string[] groupReports;
        public string[] accountReports;
        public string[] serverReports;
        public string updateUrl;
        public string searchPortalUrl;
        public bool isImsEnabled;
        public int defaultPageSize;
        public string[] capabilities;
    }
}
