// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// SharePoint's own resource strings. The stand-in knows the few keys the project asks for (in English);
    /// another key gives the key itself, as SharePoint gives a key it does not have.
    /// </summary>
    public static partial class SPResource
    {
        private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "InvalidUIVersionString", "The UI version string is not valid." },
            { "CannotCreateTempFolder", "Cannot create the temporary folder {0}." }
        };

        public static string GetString(string name, params object[] values)
        {
            return GetString(CultureInfo.CurrentUICulture, name, values);
        }

        public static string GetString(CultureInfo culture, string name, params object[] values)
        {
            string text;
            if (!s_strings.TryGetValue(name, out text))
            {
                return name;
            }
            return values == null || values.Length == 0 ? text : string.Format(culture, text, values);
        }
    }
}
