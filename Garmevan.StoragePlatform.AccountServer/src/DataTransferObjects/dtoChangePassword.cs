namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A change of the password of a storage pool.</summary>
    public class dtoChangePassword
    {
        public string NewPassword { get; set; }
        public string OldPassword { get; set; }
    }
}
