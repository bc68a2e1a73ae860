using System.Collections.Generic;

namespace Renvinex.Utilities.CommandLine
{
    /// <summary>
    /// A class that <see cref="CommandLineExtensions.ParseArguments{T}"/> fills: its properties marked
    /// with <see cref="StartupArgumentAttribute"/>, and every argument by name.
    /// </summary>
    public interface ICommandLineArguments
    {
        /// <summary>All arguments given, by name.</summary>
        Dictionary<string, string> Arguments { get; set; }

        /// <summary>The arguments that no property takes, by name.</summary>
        Dictionary<string, string> UnknownArguments { get; set; }
    }
}
