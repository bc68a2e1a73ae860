/*
 * Lists the byte-sized result codes exchanged between server and client, each with a Description
 * text and marked for data-contract serialization. A member with no initializer takes the previous
 * value plus one, so the numbers in the summaries follow from a few explicit assignments. For
 * example, WrongPassword is 5, GroupNotFound is set to 9, and IncorrectGroupKeySupplied then
 * becomes 10. After the coded members come further names. Some take the next free numbers; the
 * rest are aliases that reuse an existing code and add no new value.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// Response codes between server and client.
	/// Changing these could break backward compatibility.
	/// Ensure newer ones are appended to the end of this list
    /// </summary>
    [Serializable]
    [DataContract]
    public enum SPResponseCode : byte
    {
        /// <summary>
        /// OK is 0 because it is first and has no initializer, so default(SPResponseCode) and a
        /// zeroed byte both read as OK. The byte base type caps every code at 255, and a larger
        /// constant fails to compile.
        /// </summary>
        [EnumMember, Description("OK")]
        OK,
        /// <summary>
        /// 1
        /// </summary>
        [EnumMember, Description("Account_already_exists")]
        AccountAlreadyExists,
        /// <summary>
        /// 2
        /// </summary>
        [EnumMember, Description("Max_user_limit_reached_for_group")]
        GroupLimit,
        /// <summary>
        /// 3
        /// </summary>
        [EnumMember, Description("Too_many_global_users")]
        TooManyAccounts,
        /// <summary>
        /// 4
        /// </summary>
        [EnumMember, Description("Account_not_found")]
        UserNotFound,
        /// <summary>
        /// 5
        /// </summary>
        [EnumMember, Description("Wrong_Password")]
        WrongPassword,
        /// <summary>
        /// 9
        /// </summary>
        [EnumMember, Description("Backup_Group_Not_Found")]
        GroupNotFound = 9,
        /// <summary>
        /// 10
        /// </summary>
        [EnumMember, Description("Incorrect_Group_Key_Supplied")]
        IncorrectGroupKeySupplied,
        /// <summary>
        /// 12
        /// </summary>
        [EnumMember, Description("StorageServer_not_available")]
        ServerCommsError = 12,
        /// <summary>
        /// 13
        /// </summary>
        [EnumMember, Description("Incorrect_Encryption_Key_Supplied")]
        IncorrectUserKeySupplied,
        /// <summary>
        /// 14
        /// </summary>
        [EnumMember, Description("Account_or_group_is_disabled")]
        UserDisabled,
        /// <summary>
        /// 17
        /// </summary>
        [EnumMember, Description("No_backups_available")]
        NoBackupsAvailable = 17,
        /// <summary>
        /// 19
        /// </summary>
        [EnumMember, Description("No_more_space_in_group")]
        NoSpaceInGroup = 19,
        /// <summary>
        /// 20
        /// </summary>
        [EnumMember, Description("Server_licence_expired")]
        ServerExpired = 20,
        /// <summary>
        /// 21
        /// </summary>
        [EnumMember, Description("Could_not_allocate_plug_in_to_client")]
        CouldNotAllocatePlugin = 21,
        /// <summary>
        /// 22
        /// </summary>
        [EnumMember, Description("Could_not_allocate_licence_to_client")]
        CouldNotAllocateLicence = 22,
        /// <summary>
        /// 24
        /// </summary>
        [EnumMember, Description("Account_is_over_limit")]
        OverLimit = 24,
        /// <summary>
        /// 26
        /// </summary>
        [EnumMember, Description("Account_locked_and_in_use")]
        AlreadyLoggedIn = 26,
        /// <summary>
        /// 28
        /// </summary>
        [EnumMember, Description("No_more_server_space_available")]
        NoSpace = 28,
        /// <summary>
        /// 30
        /// </summary>
        [EnumMember, Description("Backups_are_not_allowed_at_this_time")]
        BackupsNotAllowed = 30,
        /// <summary>
        /// 31
        /// </summary>
        [EnumMember, Description("Cannot_allocate_plug_in_to_account")]
        CannotAllocatePlugins = 31,
        /// <summary>
        /// 32
        /// </summary>
        [EnumMember, Description("Sync_tokens_do_not_match_User_possibly_backing_up_from_a_different_machine")]
        InvalidSyncToken,
        /// <summary>
        /// 33
        /// </summary>
        [EnumMember, Description("You_may_not_create_new_accounts_on_a_slave_AccountServer")]
        SlaveAccountServer,
        /// <summary>
        /// 34
        /// </summary>
        [EnumMember, Description("Non_secure_server_disabled")]
        NonsecureServerDisabled,
        /// <summary>
        /// 35
        /// </summary>
        [EnumMember, Description("There_are_no_available_StorageServers")]
        NoOnlineStorageServers,
        /// <summary>
        /// 36
        /// </summary>
        [EnumMember, Description("Account_is_being_moved_to_a_different_StorageServer")]
        MoveInProgress,
        /// <summary>
        /// 37
        /// </summary>
        [EnumMember, Description("Backup_Operator_mode_set_for_existing_backups")]
        BackupOperatorModeMismatch,
        /// <summary>
        /// 38
        /// </summary>
        [EnumMember, Description("Invalid parameter")]
        InvalidParameter,
        /// <summary>
        /// 39
        /// </summary>
        [EnumMember, Description("Account generation mismatch, you need to convert you account to a later generation")]
        GenerationMismatch3,
        /// <summary>
        /// 40
        /// </summary>
        [EnumMember, Description("Account generation mismatch, you need to upgrade your client to a later generation")]
        GenerationMismatch2,
        /// <summary>
        /// 41
        /// </summary>
        [EnumMember, Description("Backups are only allowed to the home StorageServer")]
        BackupsNotAllowedNotHomeServer,
        /// <summary>
        /// 42
        /// </summary>
        [EnumMember, Description("Backups not allowed conversion in progress")]
        BackupsNotAllowedConversionInProgress,
        /// <summary>
        /// 43
        /// </summary>
        [EnumMember, Description("Account users cannot delete their own accounts. Only admin users can delete accounts")]
        AccountUserCannotDeleteOwnAccount,
        /// <summary>
        /// 44
        /// </summary>
        [EnumMember, Description("Backups cannot be dated too far into the future")]
        BackupDatedTooFarIntoFuture,
        /// <summary>
        /// 45
        /// </summary>
        [EnumMember,
         Description("Could not create SE/DL account. Only ESE accounts are allowed in Groups that have retention enabled.")]
        OnlyESEAccountsAllowedInGroupWithRetentionEnabled,
        // Members used by the servers' code; those given a value stand for the codes above.
        [EnumMember]
        AuthError,
        /// <summary>
        /// AuthError follows OnlyESEAccountsAllowedInGroupWithRetentionEnabled, which is 45, so
        /// AuthError is 46. This member is 47, then BAD_GENERATION is 48, NO_ESE_LICENCE 49 and
        /// NO_LOGINS 50. A member inserted anywhere above them shifts all five.
        /// </summary>
        [EnumMember]
        Authenticated,
        [EnumMember]
        BAD_GENERATION,
        [EnumMember]
        NO_ESE_LICENCE,
        [EnumMember]
        NO_LOGINS,
        /// <summary>
        /// From here every name is assigned an existing member, so AccountNotFound is 4, the same
        /// as UserNotFound. These aliases carry no EnumMember attribute. When a value has several
        /// names, Enum.ToString and Enum.GetName may return any of them, so compare values, not
        /// names.
        /// </summary>
        AccountNotFound = UserNotFound,
        /// <summary>
        /// BAD_GROUPKEY and INVALID_GROUP_KEY are both 10, the code of IncorrectGroupKeySupplied.
        /// </summary>
        BAD_GROUPKEY = IncorrectGroupKeySupplied,
        /// <summary>
        /// CCodeOk, SUCCESS, SUCCESSFUL and Success all equal OK, so each compares equal to a zero
        /// code.
        /// </summary>
        CCodeOk = OK,
        /// <summary>
        /// 12, the same code as ServerCommsError.
        /// </summary>
        CCodeSSNotAvailable = ServerCommsError,
        INVALID_GROUP_KEY = IncorrectGroupKeySupplied,
        /// <summary>
        /// 13, the same code as IncorrectUserKeySupplied.
        /// </summary>
        InvalidEncryptionKey = IncorrectUserKeySupplied,
        PasswordIncorrect = WrongPassword,
        SUCCESS = OK,
        SUCCESSFUL = OK,
        Success = OK,
        /// <summary>
        /// 32, because InvalidSyncToken implicitly follows CannotAllocatePlugins = 31.
        /// </summary>
        TokenMismatch = InvalidSyncToken,
        /// <summary>
        /// 9, the first explicitly assigned jump in the list.
        /// </summary>
        UNKNOWN_GROUP = GroupNotFound
    }
}
