namespace Garmevan.StoragePlatform.Common.Enums
{
    /// <summary>
    /// A backup account's type (its settings' TypeId); type 0 is the plain agent account.
    /// </summary>
    public enum AccountType
    {
        CloudBackup = 1
    }
}
