namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>The owner of a tenant that signs up.</summary>
    public class dtoSignupUser
    {
        public string FullName { get; set; }
        public bool MarketingOptIn { get; set; }
        public string Password { get; set; }
        public string PhoneNumber { get; set; }
    }
}
