namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>The template of an agent installer to build (api/deploy).</summary>
    public class dtoDeploymentTemplate
    {
        public string architecture { get; set; }
        public string brandId { get; set; }
        public string format { get; set; }
        public string group { get; set; }
        public string template { get; set; }
        public string version { get; set; }
    }
}
