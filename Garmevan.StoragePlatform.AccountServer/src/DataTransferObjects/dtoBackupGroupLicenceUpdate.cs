namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A change of the allocation of a licence of a backup group.</summary>
    public class dtoBackupGroupLicenceUpdate
    {
        public int Allocated { get; set; }
        public int LicenceNr { get; set; }
    }
}
