namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// Storage server commands; the numbers are fixed protocol values and are not in declaration
    /// order.
    /// </summary>
    public enum SSClientRequestCommand
    {
        Backup = 0,
        Restore = 1,

        KeyVerification = 2,
        BriefCase = 3,
        ChangeUserKey = 5,
        Search = 6,

        /// <summary>
        /// This command tells the server to push a restore instead of initiating one itself (client-server model)
        /// </summary>
        PushRestore = 10,

        // check speed of connection
        SpeedTest = 11,

        SpeedTestReverse = 13,

        /// <summary>
        /// 12 is declared after 13; the order of declaration does not matter because every value is
        /// explicit.
        /// </summary>
        GetNonsecureAddress = 12,
        // Names the servers' code gives the requests above: the speed test that sends to the
        // client, the pushed restore and the non-secure address.
        AsyncSpeedTest = SpeedTestReverse,
        RestorePush = PushRestore,
        TunnelBusy = GetNonsecureAddress,
        // Requests the servers' code handles that have no protocol code above.
        IdleCheck = 14,
        Login = 15
    }
}
