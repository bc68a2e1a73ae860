/*
 * Holds the string keys of task parameters as constants, so code that writes and reads a task's
 * parameters can share one spelling of each key. The values are mixed-case words, not the
 * upper-case constant names: SERVERGUID is "ServerGuid". Being const, they are compiled into
 * callers, so a changed value reaches another assembly only when that assembly is rebuilt.
 */
namespace Garmevan.StoragePlatform.Common
{
    public static class TaskParameterNames
    {
        /// <summary>
        /// This value ends in upper-case "ID", while GROUPID's value is "GroupId". Keys that differ
        /// only in case are different strings under ordinal comparison.
        /// </summary>
        public const string TASKID = "TaskID";
        public const string ACCOUNTDIR = "AccountDir";
        public const string ACCOUNTGUID = "AccountGuid";
        public const string ACCOUNTNAME = "AccountName";
        public const string GROUPNAME = "GroupName";
        public const string GROUPID = "GroupId";
        public const string KEY = "Key";
        public const string MAXIMUMSPACE = "MaximumSpace";
        public const string DEFAULTACCOUNTSIZE = "DefaultAccountSize";
        public const string MIRRORUSER = "MirrorUser";
        public const string MIRRORPASSWORD = "MirrorPassword";
        public const string MIRRORSTARTTYPE = "MirrorStartType";
        public const string SERVER = "Server";
        public const string TASK = "Task";
        public const string REMOTETASKID = "RemoteTaskId";
        public const string INITIATEDBY = "InitiatedBy";
        public const string INITIATEDBYADDRESS = "InitiatedByAddress";
        public const string ATTEMPT = "Attempt";
        public const string MESSAGE = "Message";
        public const string TIMESTARTED = "TimeStarted";
        public const string TIMECOMPLETED = "TimeCompleted";
        /// <summary>
        /// The constant's name has underscores, like SNAPSHOT_DIR and a few others, but its value
        /// has none.
        /// </summary>
        public const string MINUTES_TO_KEEP_COMPLETE_TASK = "MinutesToKeepCompleteTask";
        public const string STATUS = "Status";
        public const string DATAKEY = "DataKey";
        public const string NUMACCOUNTS = "NumAccounts";
        public const string CONVERSIONCHECK = "ConversionCheck";
        public const string ARCHIVEDATE = "ArchiveDate";
        public const string LAYOUTFILEPATH = "LayoutFilePath";
        public const string SNAPSHOT_DIR = "SnapshotDir";
        public const string SNAPSHOT_DATE = "SnapshotDate";
        public const string DELETE_SNAPSHOT = "DeleteSnapshot";
        public const string DELETE_REASON = "DeleteReason";
        public const string SERVERGUID = "ServerGuid";
        public const string LASTACCOUNTGUID = "LastAccountGuid";
        public const string HOURSTOKEEPDELETEDACCOUNTS = "HoursToKeepDeletedAccounts";
        /// <summary>
        /// This value adds "OnMirror" to the previous key's text; the two are separate keys.
        /// </summary>
        public const string HOURSTOKEEPDELETEDACCOUNTSONMIRROR = "HoursToKeepDeletedAccountsOnMirror";
        public const string DONOTDELETEONMIRROR = "DoNotDeleteOnMirror";
        public const string BYPASSARCHIVESTUBSCHECK = "BypassArchiveStubsCheck";
        public const string DATA_ERASURE_FILES = "DataErasureFiles";
        public const string MALWARE_STATE_PATCH = "MalwareStatePatch";
        public const string ISCOLLECTION = "IsCollection";
    }
}
