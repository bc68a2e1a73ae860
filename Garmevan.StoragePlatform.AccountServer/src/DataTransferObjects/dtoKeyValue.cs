namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A key and its value (api/access/user/Store).</summary>
    public class dtoKeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
