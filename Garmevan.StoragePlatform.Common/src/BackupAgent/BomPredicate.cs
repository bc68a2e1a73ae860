/*
 * Tests a value, through its string form, against an optional regex and optional lower and upper
 * version bounds, and matches only when every condition that is set holds. The compiled regex
 * comes from a static cache shared by all predicates and is kept on the instance until the pattern
 * changes. Version text goes through GetSanitisedVersion, which drops any suffix from the first
 * dash and pads a lone number to two components.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace Garmevan.StoragePlatform.Common.BackupAgent;

public sealed class BomPredicate{

    /// <summary>
    /// Shared by all predicates and keyed by the exact pattern text, since patterns that differ only
    /// in case, such as escape letters, can mean different things.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> regexMatcherCache = new ConcurrentDictionary<string, Regex>(StringComparer.Ordinal);

    private string regexPattern;
    /// <summary>
    /// Filled lazily by Matches; null means the current pattern has not been resolved yet.
    /// </summary>
    private Regex  regexMatcher;

    public string regex{
        get => regexPattern;
        set{
            if(regexPattern == value){
                return;
            }
            regexPattern = value;
            // Cleared so that the next Matches call resolves the new pattern instead of reusing
            // the old regex.
            regexMatcher = null;
        }
    }

    [CanBeNull]
    public Version versionMin{ get; set; }

    public bool versionMinExclusive{ get; set; }

    [CanBeNull]
    public Version versionMax{ get; set; }

    public bool versionMaxExclusive{ get; set; }

    /// <summary>
    /// A regex description takes priority over the bounds; a min of 1.2 exclusive with a max of 2.0
    /// inclusive gives "1.2 &lt; Version &lt;= 2.0".
    /// </summary>
    public override string ToString(){
        if(!string.IsNullOrEmpty(regexPattern)){
            return "RegEx: " + regexPattern;
        }

        if(versionMin != null){
            string description = versionMinExclusive ? versionMin + " < Version" : versionMin + " <= Version";
            if(versionMax != null){
                description += versionMaxExclusive ? " < " + versionMax : " <= " + versionMax;
            }

            return description;
        }

        if(versionMax != null){
            return versionMaxExclusive ? "Version < " + versionMax : "Version <= " + versionMax;
        }

        return "<null>";
    }

    /// <summary>
    /// A null value never matches, while a predicate with no regex and no bounds matches any other
    /// value.
    /// </summary>
    public bool Matches(object value){
        if(value == null){
            return false;
        }

        if(!string.IsNullOrEmpty(regexPattern)){
            if(regexMatcher == null && !regexMatcherCache.TryGetValue(regexPattern, out regexMatcher)){
                //We can do this regardless of the specific regex at hand because we're checking BOMs, and they touch opaque files
                const RegexOptions options = RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline;
                regexMatcher = new Regex(regexPattern, options);
                // If another thread added the same pattern first, TryAdd keeps that entry and this
                // instance holds its own equivalent regex.
                regexMatcherCache.TryAdd(regexPattern,regexMatcher);
            }

            if(!regexMatcher.IsMatch(value.ToString())){
                return false;
            }
        }

        if(versionMin != null || versionMax != null){
            // Parse errors from GetSanitisedVersion propagate out of Matches instead of giving
            // false.
            var v = GetSanitisedVersion(value.ToString());

            if(versionMin != null){
                if(versionMinExclusive){
                    // With an exclusive minimum of 2.0, a value of exactly 2.0 is rejected; with
                    // an inclusive one it passes.
                    if(v <= versionMin){
                        return false;
                    }
                }else if(v < versionMin){
                    return false;
                }
            }

            if(versionMax != null){
                if(versionMaxExclusive){
                    if(versionMax <= v){
                        return false;
                    }
                }else if(versionMax < v){
                    return false;
                }
            }
        }

        return true;
    }

    public static Version GetSanitisedVersion(string versionString){
        if(versionString == null){
            return null;
        }

        //Exclude everything from the first dash onwards, e.g.:
        //    "18.10.1.37152-gb190b77d7"
        //
        //We even have stuff like:
        //    "1.64-rc"
        //which is not valid according to Version.cs.
        int indexOfDash = versionString.IndexOf("-", StringComparison.Ordinal);
        // A dash at index 0 is not treated as a suffix, so the text is kept whole.
        string purged = indexOfDash > 0 ? versionString.Remove(indexOfDash) : versionString;
        string[] versionParts = purged.Split(new[] { '.' });

        // One part gets a minor of 0 because Version needs at least two components: "7" becomes
        // 7.0, and "18.10.1.37152-gb190b77d7" becomes 18.10.1.37152. Five or more parts reach the
        // Version string constructor, which throws on more than four components.
        switch(versionParts.Length){
            case 1:
                return new Version(int.Parse(versionParts[0]), 0);
            case 2:
                return new Version(int.Parse(versionParts[0]), int.Parse(versionParts[1]));
            case 3:
                return new Version(int.Parse(versionParts[0]), int.Parse(versionParts[1]), int.Parse(versionParts[2]));
            case 4:
                return new Version(int.Parse(versionParts[0]), int.Parse(versionParts[1]), int.Parse(versionParts[2]), int.Parse(versionParts[3]));
            default:
                return new Version(purged);
        }
    }

}
