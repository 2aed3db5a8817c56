using System;
using System.Text.RegularExpressions;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Url helpers.
    /// </summary>
    public static class UrlUtility
    {
        /// <summary>
        /// A scheme is a letter followed by letters, digits, '+', '.' or '-', then "://". So
        /// "mailto:x" and "c:\x" are not full urls.
        /// </summary>
        private static readonly Regex s_schemeRegex = new Regex(@"^[a-zA-Z][a-zA-Z0-9+.\-]*://", RegexOptions.Compiled);

        /// <summary>
        /// Joins <paramref name="baseUrl"/> and <paramref name="url"/> with exactly one slash between them.
        /// </summary>
        public static string CombineUrl(string baseUrl, string url)
        {
            // An empty side returns the other unchanged, so no slash is added or removed.
            if (string.IsNullOrEmpty(baseUrl))
            {
                return url;
            }
            if (string.IsNullOrEmpty(url))
            {
                return baseUrl;
            }
            return baseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        /// <summary>
        /// Joins all <paramref name="urls"/> with <see cref="CombineUrl"/>.
        /// </summary>
        public static string CombineUrls(params string[] urls)
        {
            // Starting from null makes the first non-empty part the base. Null or empty parts are
            // skipped, and no parts give null.
            string result = null;
            foreach (string url in urls)
            {
                result = CombineUrl(result, url);
            }
            return result;
        }

        /// <summary>
        /// <paramref name="url"/> with a trailing slash.
        /// </summary>
        public static string FixTrailingSlash(this string url)
        {
            if (url == null || url.EndsWith("/"))
            {
                return url;
            }
            return url + "/";
        }

        /// <summary>
        /// Scheme and authority of a full url, e.g. "http://server:8080".
        /// </summary>
        public static string GetAuthority(string url)
        {
            // A relative url throws UriFormatException.
            return new Uri(url).GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// The last segment of <paramref name="url"/> (without query), e.g. "default.master".
        /// </summary>
        public static string GetLeafName(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            // The query and fragment are cut off before the segment is taken.
            int query = url.IndexOfAny(new char[] { '?', '#' });
            // The trailing slash is trimmed, so ".../folder/" gives "folder". A url without '/'
            // returns the whole path.
            string path = (query >= 0 ? url.Substring(0, query) : url).TrimEnd('/');
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// True if <paramref name="url"/> starts with a scheme ("http://...").
        /// </summary>
        public static bool IsUrlFull(string url)
        {
            return url != null && s_schemeRegex.IsMatch(url);
        }

        /// <summary>
        /// True if <paramref name="url"/> is neither full nor server relative ("/...").
        /// </summary>
        public static bool IsUrlRelative(string url)
        {
            // Null is neither relative nor anything else.
            return url != null && !url.StartsWith("/") && !IsUrlFull(url);
        }

        /// <summary>
        /// <paramref name="url"/> made full against <paramref name="authority"/>; a full url is returned as is.
        /// </summary>
        public static string MakeFullUrl(string authority, string url)
        {
            if (IsUrlFull(url))
            {
                return url;
            }
            // A null url returns just the authority.
            return CombineUrl(authority, url);
        }

        /// <summary>
        /// The server relative part (path and query) of a full url.
        /// </summary>
        public static string MakeServerRelativeUrl(string url)
        {
            return new Uri(url).PathAndQuery;
        }
    }
}
