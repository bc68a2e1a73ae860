namespace Renvinex.Utilities
{
    /// <summary>
    /// How an unmanaged block was allocated, so it is freed the same way.
    /// </summary>
    public enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }
}
