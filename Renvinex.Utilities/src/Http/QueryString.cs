/*
 * Rewrites the query part of an absolute URL string and returns a Uri. It can either set
 * parameters from a dictionary or remove keys, and it keeps the path and any fragment.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using Renvinex.Utilities.Collections;

namespace Renvinex.Utilities.Http
{
    public static class QueryString
    {
        private static Uri UpdateQueryString(string url, Action<NameValueCollection> func)
        {
            var fragmentPosition = url.IndexOf('#');
            var fragment = fragmentPosition >= 0 ? url.Substring(fragmentPosition) : string.Empty;
            url = fragmentPosition >= 0 ? url.Substring(0, fragmentPosition) : url;

            var separatorPosition = url.IndexOf('?');
            var uriWithoutQuery = separatorPosition >= 0 ? url.Substring(0, separatorPosition) : url;
            var query = separatorPosition >= 0 ? url.Substring(separatorPosition) : null;

            var queryString = HttpUtility.ParseQueryString(query ?? string.Empty);

            func(queryString);

            return new Uri(uriWithoutQuery + (queryString.Count > 0 ? "?" : string.Empty) + queryString + fragment);
        }

        public static Uri UpdateQueryString(this string url, Dictionary<string, string> parameters)
        {
            return UpdateQueryString(url, q => parameters.ForEach(keyValuePair => { q.Set(keyValuePair.Key, keyValuePair.Value); }));
        }

        public static Uri RemoveFromQueryString(this string url, params string[] keys)
        {
            return UpdateQueryString(url, q => keys.ForEach(key => { q.Remove(key); }));
        }
    }
}
