namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A plugin (licence or feature) allocation of a backup group.</summary>
    public class dtoBackupGroupLicences
    {
        public int Allocated { get; set; }
        public string Id { get; set; }
        public bool IsFeature { get; set; }
        public int LicenceNr { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public int Used { get; set; }
    }
}
