namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Takes over the activation data that the licence server answers to an activation key.</summary>
    public interface IActivationHelper
    {
        /// <summary>
        /// Processes the activation data; true when it was accepted and processed.
        /// </summary>
        bool ProcessActivationData(string activationData);
    }
}
