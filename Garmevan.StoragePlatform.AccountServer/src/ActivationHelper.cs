using Garmevan.StoragePlatform.AccountServer.Interfaces;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Takes over the activation data (the certificate data) that the licence server answers to an activation key
    /// (ASXmlRpcClient.CheckActivation).
    /// </summary>
    public class ActivationHelper : IActivationHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IBrandsHelper brandsHelper;

        /// <summary>Creates the helper over the brands of the licence.</summary>
        public ActivationHelper(IBrandsHelper brandsHelper)
        {
            this.brandsHelper = brandsHelper;
        }

        /// <inheritdoc />
        /// <remarks>
        /// Nothing in this code shows the layout of the activation data or how its signature is checked, so no
        /// data can be proven valid here: it is refused and nothing is taken over (the licence stays as it was).
        /// </remarks>
        public bool ProcessActivationData(string activationData)
        {
            logger.Warn("Activation data refused: it cannot be validated");
            return false;
        }
    }
}
