using System.Collections.Generic;

namespace Renvinex.Utilities.Strings
{
    /// <summary>
    /// Finds the tags of a template: text between two markers, e.g. "$name$" with the marker '$'.
    /// A doubled marker is no tag.
    /// </summary>
    public static class TagFinder
    {
        /// <summary>The tags in order: the index of the opening marker, the length with both markers, and the text between them.</summary>
        public static IEnumerable<(int startIndex, int length, string Value)> GetTags(string template, char marker)
        {
            int index = 0;
            while (index < template.Length)
            {
                int start = template.IndexOf(marker, index);
                if (start < 0)
                {
                    yield break;
                }
                int end = template.IndexOf(marker, start + 1);
                if (end < 0)
                {
                    yield break;
                }
                if (end == start + 1)
                {
                    index = end;
                    continue;
                }
                string value = template.Substring(start + 1, end - start - 1);
                if (value.IndexOf('\n') >= 0)
                {
                    index = end;
                    continue;
                }
                yield return (start, end - start + 1, value);
                index = end + 1;
            }
        }
    }
}
