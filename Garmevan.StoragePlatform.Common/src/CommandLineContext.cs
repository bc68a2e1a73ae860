using System;
using System.Collections.Specialized;
using Garmevan.StoragePlatform.Common.Interface;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Used to parses command line arguments.
    /// </summary>
    public class CommandLineContext
    {
        /// <summary>
        /// Split out the arguments.
        /// </summary>
        /// <param name="commandLineArgs">e.g. -parm1 -parm2</param>
        public CommandLineContext(String[] commandLineArgs)
        {
            Parameters = new StringDictionary();
            foreach (string s in commandLineArgs)
            {
                // Strips any leading '-' or '/' and splits the name from the value on '='.
                string[] info = s.TrimStart('-', '/').Split('=', 2);
                // "-name=value" gives name to value and "/flag" gives flag to null; a value keeps
                // every '=' after the first. StringDictionary keys ignore case, and a repeated name
                // throws ArgumentException.
                Parameters.Add(info[0], (info.Length > 1) ? info[1] : null);
            }
        }

        public StringDictionary Parameters { get; }

        /// <summary>
        /// Called to check to see if a given parameter is on (considered true).
        /// </summary>
        /// <param name="parameter">The parameter to be checking for.</param>
        /// <returns>Returns true if the parameter was preset and was considered true.</returns>
        public bool IsParameterTrue(String parameter)
        {
            // True only when the switch is present and its value reads as true through ToBool.
            return Parameters.ContainsKey(parameter) && Parameters[parameter].ToBool();
        }
    }
}
