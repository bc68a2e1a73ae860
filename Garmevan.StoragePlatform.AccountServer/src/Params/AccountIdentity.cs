namespace Garmevan.StoragePlatform.AccountServer.Params
{
    /// <summary>What identifies a backup account: its id, GUID, name and group.</summary>
    public class AccountIdentity
    {
        /// <summary>Primary key of the account.</summary>
        public int Id { get; set; }

        /// <summary>GUID of the account.</summary>
        public string Guid { get; set; }

        /// <summary>Name of the account.</summary>
        public string AccountName { get; set; }

        /// <summary>The backup group of the account.</summary>
        public int GroupId { get; set; }
    }
}
