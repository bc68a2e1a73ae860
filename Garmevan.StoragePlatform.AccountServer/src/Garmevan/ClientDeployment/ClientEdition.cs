namespace Garmevan.ClientDeployment
{
    /// <summary>
    /// The backup client edition an installer is built for.
    /// </summary>
    public enum ClientEdition
    {
        Lite,
        Standard,
        Enterprise
    }
}
