using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Processes the updates of an updater, over the utilities helper and the updater's update helper.</summary>
    public class UpdateProcessor : IUpdateProcessor
    {
        private readonly IUtilitiesHelper utilitiesHelper;
        private readonly IUpdateHelper updateHelper;

        public UpdateProcessor(IUtilitiesHelper utilitiesHelper, IUpdateHelper updateHelper)
        {
            this.utilitiesHelper = utilitiesHelper;
            this.updateHelper = updateHelper;
        }
    }
}
