using System;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Encoding
{
    /// <summary>
    /// Marks a property whose bytes are stored compressed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class RecompressAttribute : Attribute
    {
    }
}
