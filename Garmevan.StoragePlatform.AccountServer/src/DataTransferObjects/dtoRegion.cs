namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A region of storage servers (api/storage/Regions).</summary>
    public class dtoRegion
    {
        public string DNS { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
