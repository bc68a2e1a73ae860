using System;

namespace Renvinex.Utilities.CommandLine
{
    /// <summary>
    /// Marks a property that takes the command-line argument of one of the given names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StartupArgumentAttribute : Attribute
    {
        public StartupArgumentAttribute(params string[] options)
        {
            Options = options;
        }

        public string[] Options { get; }
    }
}
