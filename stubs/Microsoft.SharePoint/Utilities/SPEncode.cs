// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// Encoding for HTML, URLs and script strings.
    /// </summary>
    public static partial class SPEncode
    {
        public static string HtmlEncode(string keyword)
        {
            return HttpUtility.HtmlEncode(keyword);
        }

        public static string HtmlDecode(string keyword)
        {
            return HttpUtility.HtmlDecode(keyword);
        }

        public static string UrlEncode(string urlToEncode)
        {
            return urlToEncode == null ? null : Uri.EscapeDataString(urlToEncode);
        }

        /// <summary>
        /// Escapes the text for a JavaScript string literal.
        /// </summary>
        public static string ScriptEncode(string scriptToEncode)
        {
            if (scriptToEncode == null)
            {
                return null;
            }
            return HttpUtility.JavaScriptStringEncode(scriptToEncode);
        }
    }

    /// <summary>
    /// Encoding for HTML and URL paths.
    /// </summary>
    public static partial class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }

        public static string HtmlDecode(string value)
        {
            return HttpUtility.HtmlDecode(value);
        }

        public static string HtmlUrlAttributeEncode(string value)
        {
            return HttpUtility.HtmlAttributeEncode(value);
        }

        /// <summary>
        /// HTML-encodes the text and turns its line breaks into &lt;br/&gt;.
        /// </summary>
        public static string HtmlEncodeAllowSimpleTextFormatting(string value)
        {
            if (value == null)
            {
                return null;
            }
            return HttpUtility.HtmlEncode(value).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
        }

        /// <summary>
        /// The text of simple HTML: tags dropped, entities decoded, cut to maxLength characters.
        /// </summary>
        public static string ConvertSimpleHtmlToText(string html, int maxLength)
        {
            if (html == null)
            {
                return null;
            }
            string text = Regex.Replace(html, @"<br\s*/?>|</p>|</div>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]*>", "");
            text = HttpUtility.HtmlDecode(text);
            if (maxLength >= 0 && text.Length > maxLength)
            {
                text = text.Substring(0, maxLength);
            }
            return text;
        }

        /// <summary>
        /// Encodes the URL's path characters; with allowHashParameter the part after # is kept as it is.
        /// </summary>
        public static string UrlPathEncode(string urlToEncode, bool allowHashParameter)
        {
            if (urlToEncode == null)
            {
                return null;
            }
            string hash = "";
            int index = allowHashParameter ? urlToEncode.IndexOf('#') : -1;
            if (index >= 0)
            {
                hash = urlToEncode.Substring(index);
                urlToEncode = urlToEncode.Substring(0, index);
            }
            return HttpUtility.UrlPathEncode(urlToEncode) + hash;
        }

        /// <summary>
        /// Decodes %xx escapes of the URL path.
        /// </summary>
        public static string UrlPathDecode(string urlToDecode, bool allowHashParameter)
        {
            return urlToDecode == null ? null : Uri.UnescapeDataString(urlToDecode);
        }
    }

    /// <summary>
    /// URL helpers.
    /// </summary>
    public static partial class SPUrlUtility
    {
        /// <summary>
        /// Joins a base URL and a relative URL with one slash.
        /// </summary>
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            if (string.IsNullOrEmpty(baseUrlPath))
            {
                return additionalNodes ?? "";
            }
            if (string.IsNullOrEmpty(additionalNodes))
            {
                return baseUrlPath;
            }
            return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }

        /// <summary>
        /// True for an absolute http(s) URL.
        /// </summary>
        public static bool IsUrlFull(string url)
        {
            return url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsUrlRelative(string url)
        {
            return url != null && !IsUrlFull(url) && !url.StartsWith("/");
        }

        /// <summary>
        /// False for the characters SharePoint does not allow in URLs: " # % &amp; * : &lt; &gt; ? \ { | } ~ and control characters.
        /// </summary>
        public static bool IsLegalCharInUrl(char character)
        {
            return character >= ' ' && "\"#%&*:<>?\\{|}~".IndexOf(character) < 0 && character != '\x7f';
        }

        /// <summary>
        /// The index of the first character not allowed in a file or folder name, or -1.
        /// </summary>
        public static int IndexOfIllegalCharInUrlLeafName(string strLeafName)
        {
            if (strLeafName == null)
            {
                return -1;
            }
            for (int i = 0; i < strLeafName.Length; i++)
            {
                if (!IsLegalCharInUrl(strLeafName[i]) || strLeafName[i] == '/')
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
