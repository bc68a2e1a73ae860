namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// Account server commands; the numbers are fixed protocol values with gaps.
    /// </summary>
    public enum ASClientRequestCommand
    {
        Login = 0,

        // This is a command with parameters instead of one specific command.
        UserCommand = 5,

        LoadCRL = 6,

        CreateAccount = 7,
        DisableAccount = 8,

        Update = 10
    }
}
