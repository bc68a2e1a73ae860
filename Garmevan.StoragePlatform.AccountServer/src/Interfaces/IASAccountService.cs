namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account service of /sys/accounts.</summary>
    public interface IASAccountService
    {
        /// <summary>Set during a comms test.</summary>
        bool CommsTestFlag { get; set; }
    }
}
