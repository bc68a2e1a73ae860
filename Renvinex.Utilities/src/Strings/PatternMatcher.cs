using System.Text.RegularExpressions;

namespace Renvinex.Utilities.Strings
{
    /// <summary>Wildcard patterns: '*' stands for any run of characters, '?' for any one character.</summary>
    public static class PatternMatcher
    {
        /// <summary>
        /// True when the text matches the pattern: the whole text, or with partialMatch any part of
        /// it. Case counts (callers lower both where it should not).
        /// </summary>
        public static bool Matches(this string pattern, string text, bool partialMatch)
        {
            if (text == null)
            {
                return false;
            }
            string expression = Regex.Escape(pattern ?? string.Empty).Replace(@"\*", ".*").Replace(@"\?", ".");
            if (!partialMatch)
            {
                expression = "^" + expression + "$";
            }
            return Regex.IsMatch(text, expression, RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
