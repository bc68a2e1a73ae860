/*
 * Carries an account's former group name and account name as settable strings.
 */
namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
    public class BackupAccountMove
    {
        public string OldGroupName { get; set; }
        public string OldAccountName { get; set; }
    }

}
