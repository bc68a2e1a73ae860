namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>The current password of a storage pool, to check it.</summary>
    public class dtoChallengePassword
    {
        public string CurrentPassword { get; set; }
    }
}
