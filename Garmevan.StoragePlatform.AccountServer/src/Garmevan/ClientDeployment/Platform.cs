namespace Garmevan.ClientDeployment
{
    /// <summary>
    /// The processor architecture an installer is built for.
    /// </summary>
    public enum Platform
    {
        x86,
        x64
    }
}
