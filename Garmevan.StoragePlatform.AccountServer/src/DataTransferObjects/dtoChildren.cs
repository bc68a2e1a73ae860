namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A child of an item, by id and name (such as the brands of a console user).</summary>
    public class dtoChildren
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
