namespace Garmevan.StoragePlatform.AccountServer.Params
{
    /// <summary>A backup account with the storage server that keeps it.</summary>
    public class AccountParam
    {
        /// <summary>Primary key of the account.</summary>
        public int Id { get; set; }

        /// <summary>GUID of the account.</summary>
        public string Guid { get; set; }

        /// <summary>Name of the account.</summary>
        public string AccountName { get; set; }

        /// <summary>The backup group of the account.</summary>
        public int GroupId { get; set; }

        /// <summary>The storage server of the account (null: none yet).</summary>
        public int? ServerId { get; set; }

        /// <summary>Address of the storage server of the account.</summary>
        public string ServerIp { get; set; }

        /// <summary>Port of the storage server of the account.</summary>
        public int ServerPort { get; set; }

        /// <summary>The storage server of the account as "ip:port".</summary>
        public string ServerIpPort => ServerIp + ":" + ServerPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
