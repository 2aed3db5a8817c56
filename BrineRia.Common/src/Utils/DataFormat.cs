using System;
using System.Globalization;
using System.Text;
using BrineRia.Common.Expressions;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Fills a pattern with values of an object.
    /// </summary>
    /// <remarks>
    /// A placeholder <c>{path}</c> or <c>{path:format}</c> is replaced by the value of the property path
    /// (see <see cref="PathExpressionEvaluator"/>) formatted with the optional format, e.g.
    /// <c>"{ItemId} on {Now:yyyy-MM-dd} by {User.Name}, {EventArgs[key]}"</c>. <c>{{</c> and <c>}}</c> stand for single braces.
    /// </remarks>
    public static class DataFormat
    {
        /// <summary>
        /// Fills <paramref name="pattern"/>; a null value becomes an empty string.
        /// </summary>
        public static string Format(object source, IFormatProvider provider, string pattern, bool htmlEncode)
        {
            return Format(source, provider, pattern, htmlEncode, string.Empty);
        }

        /// <summary>
        /// Fills <paramref name="pattern"/>; a null value becomes <paramref name="nullValue"/>.
        /// </summary>
        public static string Format(object source, IFormatProvider provider, string pattern, string nullValue)
        {
            return Format(source, provider, pattern, false, nullValue);
        }

        /// <summary>
        /// Fills <paramref name="pattern"/>; with <paramref name="htmlEncode"/> each value is html encoded, a null value becomes <paramref name="nullValue"/>.
        /// </summary>
        public static string Format(object source, IFormatProvider provider, string pattern, bool htmlEncode, string nullValue)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                // A null or empty pattern comes back unchanged, so null stays null.
                return pattern;
            }
            if (provider == null)
            {
                provider = CultureInfo.CurrentCulture;
            }
            StringBuilder result = new StringBuilder(pattern.Length);
            int pos = 0;
            while (pos < pattern.Length)
            {
                char c = pattern[pos];
                // A doubled brace is one literal brace: "{{x}}" gives "{x}". A single '}' outside
                // a placeholder is copied as is.
                bool doubled = pos + 1 < pattern.Length && pattern[pos + 1] == c;
                if (c == '}' && doubled)
                {
                    result.Append('}');
                    pos += 2;
                }
                else if (c != '{')
                {
                    result.Append(c);
                    pos++;
                }
                else if (doubled)
                {
                    result.Append('{');
                    pos += 2;
                }
                else
                {
                    // The placeholder ends at the first '}', so neither its path nor its format
                    // can contain '}'.
                    int end = pattern.IndexOf('}', pos + 1);
                    if (end < 0)
                    {
                        throw new FormatException(string.Format("Missing '}}' in '{0}'.", pattern));
                    }
                    result.Append(FormatPlaceholder(source, provider, pattern.Substring(pos + 1, end - pos - 1), htmlEncode, nullValue));
                    pos = end + 1;
                }
            }
            return result.ToString();
        }

        private static string FormatPlaceholder(object source, IFormatProvider provider, string placeholder, bool htmlEncode, string nullValue)
        {
            string path = placeholder;
            string format = null;
            // The format starts at the first ':' after the last ']', so an indexer key may hold
            // ':': "EventArgs[a:b]:N2" splits into the path "EventArgs[a:b]" and the format "N2".
            int split = placeholder.IndexOf(':', Math.Max(0, placeholder.LastIndexOf(']')));
            if (split >= 0)
            {
                path = placeholder.Substring(0, split);
                format = placeholder.Substring(split + 1);
            }
            // Only the path is trimmed; "{Now: yyyy}" passes the format with its leading space.
            object value = PathExpressionEvaluator.GetValue(source, path.Trim());
            if (value == null)
            {
                // nullValue is returned as given, never html encoded.
                return nullValue;
            }
            string text = StringUtility.FormatObject(value, format, provider);
            return htmlEncode ? System.Net.WebUtility.HtmlEncode(text) : text;
        }
    }
}
