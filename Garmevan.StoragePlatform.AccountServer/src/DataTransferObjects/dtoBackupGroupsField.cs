namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>An extra field of a backup group.</summary>
    public class dtoBackupGroupsField
    {
        public int BackupGroupId { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }
}
