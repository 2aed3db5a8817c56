using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// String helpers.
    /// </summary>
    public static class StringUtility
    {
        /// <summary>
        /// True if <paramref name="value"/> is a guid in the form "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx";
        /// with <paramref name="allowBraces"/> also in the form "{...}".
        /// </summary>
        public static bool IsGuid(string value, bool allowBraces)
        {
            // Null and empty are never guids and never reach the parser.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            Guid guid;
            // The braced form "B" is 38 characters: 36 for the guid plus the two braces. Without
            // allowBraces a braced value goes to "D" and fails.
            if (allowBraces && value.Length == 38 && value[0] == '{' && value[37] == '}')
            {
                return Guid.TryParseExact(value, "B", out guid);
            }
            // "D" asks for exactly 32 hex digits in 8-4-4-4-12 groups with hyphens, so bare digits
            // or parentheses fail.
            return Guid.TryParseExact(value, "D", out guid);
        }

        /// <summary>
        /// True if <paramref name="value"/> is a guid in the plain form "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".
        /// </summary>
        public static bool IsGuidSimple(string value)
        {
            return IsGuid(value, false);
        }

        /// <summary>
        /// The items of <paramref name="collection"/> separated by ", ".
        /// </summary>
        public static string FormatCollection(this IEnumerable collection)
        {
            return FormatCollection(collection, ", ", false);
        }

        /// <summary>
        /// The items of <paramref name="collection"/> separated by <paramref name="separator"/>;
        /// with <paramref name="nullIfEmpty"/> null for a null or empty collection, otherwise an empty string.
        /// </summary>
        public static string FormatCollection(IEnumerable collection, string separator, bool nullIfEmpty)
        {
            // A collection of 1, 2 and 3 gives "1, 2, 3".
            StringBuilder builder = new StringBuilder();
            // This tracks whether any item was seen, not the text length. A collection holding
            // only a null item counts as not empty and gives "" even with nullIfEmpty.
            bool empty = true;
            if (collection != null)
            {
                foreach (object item in collection)
                {
                    if (!empty)
                    {
                        // The separator goes before every item except the first, so there is no
                        // trailing separator.
                        builder.Append(separator);
                    }
                    // A null item appends nothing but still gets its separators, so { "a", null }
                    // gives "a, ".
                    builder.Append(item);
                    empty = false;
                }
            }
            if (empty && nullIfEmpty)
            {
                return null;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Formats <paramref name="value"/> with <paramref name="format"/> in the current culture.
        /// </summary>
        public static string FormatObject(object value, string format)
        {
            return FormatObject(value, format, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Formats <paramref name="value"/> with <paramref name="format"/> (if it is <see cref="IFormattable"/>); empty for null.
        /// </summary>
        public static string FormatObject(object value, string format, IFormatProvider provider)
        {
            if (value == null)
            {
                return string.Empty;
            }
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
            {
                // An empty format is passed as null so the type uses its default format rather
                // than rejecting "".
                return formattable.ToString(string.IsNullOrEmpty(format) ? null : format, provider);
            }
            // Values that are not IFormattable ignore the format and only use the provider.
            return Convert.ToString(value, provider);
        }

        /// <summary>
        /// <paramref name="value"/> cut to at most <paramref name="maxLength"/> characters.
        /// </summary>
        public static string Limit(string value, int maxLength)
        {
            // A null value comes back as null.
            if (value == null || value.Length <= maxLength)
            {
                return value;
            }
            // A negative maxLength gives "" instead of a Substring exception.
            return value.Substring(0, Math.Max(0, maxLength));
        }

        /// <summary>
        /// A string of <paramref name="count"/> times <paramref name="c"/>.
        /// </summary>
        public static string RepeatAsString(char c, int count)
        {
            // A negative count gives "" instead of throwing.
            return new string(c, Math.Max(0, count));
        }

        /// <summary>
        /// Splits <paramref name="value"/> at the first <paramref name="separator"/> into two trimmed parts.
        /// Returns false (first = value, second = null) if there is no separator.
        /// </summary>
        public static bool Split2Parts(string value, string separator, out string first, out string second)
        {
            // Ordinal matching, so culture has no effect. A null value counts as "no separator".
            int pos = value == null ? -1 : value.IndexOf(separator, StringComparison.Ordinal);
            if (pos < 0)
            {
                // Without a separator, first is left untrimmed.
                first = value;
                second = null;
                return false;
            }
            // "a = b" split at "=" gives "a" and "b". An empty separator is found at 0, so first
            // is "" and second is the whole trimmed value.
            first = value.Substring(0, pos).Trim();
            second = value.Substring(pos + separator.Length).Trim();
            return true;
        }

        /// <summary>
        /// The part of <paramref name="value"/> before the first <paramref name="separator"/>; all of it if there is none.
        /// </summary>
        public static string SubstringBefore(string value, string separator)
        {
            // A null value throws here. The match is ordinal.
            int pos = value.IndexOf(separator, StringComparison.Ordinal);
            return pos < 0 ? value : value.Substring(0, pos);
        }

        /// <summary>
        /// The part of <paramref name="value"/> after the first <paramref name="separator"/>; empty if there is none.
        /// </summary>
        public static string SubstringAfter(string value, string separator)
        {
            // "a=b=c" after "=" gives "b=c", because only the first separator counts.
            int pos = value.IndexOf(separator, StringComparison.Ordinal);
            return pos < 0 ? string.Empty : value.Substring(pos + separator.Length);
        }
    }
}
