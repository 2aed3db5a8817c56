using System;
using System.IO;
using System.Net;
using System.Xml;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Xml helpers.
    /// </summary>
    public static class XmlUtility
    {
        /// <summary>
        /// The attribute <paramref name="name"/> of <paramref name="element"/>; null if it is missing.
        /// </summary>
        public static string GetAttributeValue(XmlElement element, string name)
        {
            // The cast selects the string overload explicitly.
            return GetAttributeValue(element, name, (string)null);
        }

        /// <summary>
        /// The attribute <paramref name="name"/> of <paramref name="element"/>; <paramref name="defaultValue"/> if it is missing.
        /// </summary>
        public static string GetAttributeValue(XmlElement element, string name, string defaultValue)
        {
            XmlAttribute attribute = element.GetAttributeNode(name);
            // An attribute that is present but empty returns "", not the default.
            return attribute == null ? defaultValue : attribute.Value;
        }

        /// <summary>
        /// The attribute <paramref name="name"/> of <paramref name="element"/> as boolean; <paramref name="defaultValue"/> if it is missing or empty.
        /// </summary>
        public static bool GetAttributeValue(XmlElement element, string name, bool defaultValue)
        {
            string value = GetAttributeValue(element, name, (string)null);
            // An empty attribute is treated like a missing one, so "" never reaches the parser.
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            return ConvertUtils.ParseBoolean(value);
        }

        /// <summary>
        /// True if <paramref name="node"/> has at least one child element.
        /// </summary>
        public static bool HasChildElements(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                // Text, comment and whitespace nodes do not count.
                if (child.NodeType == XmlNodeType.Element)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A document parsed from <paramref name="xml"/>.
        /// </summary>
        public static XmlDocument LoadXmlString(string xml)
        {
            XmlDocument document = new XmlDocument();
            // Parsing the string never fetches external DTDs or entities.
            document.XmlResolver = null;
            document.LoadXml(xml);
            return document;
        }

        /// <summary>
        /// A reader on the file or url <paramref name="url"/>; a web url is read with the default credentials if
        /// <paramref name="useDefaultCredentials"/> is set. Dtds are not resolved.
        /// </summary>
        public static XmlReader CreateReader(string url, bool useDefaultCredentials)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.XmlResolver = null;
            // A DOCTYPE is skipped instead of throwing, and is not processed.
            settings.DtdProcessing = DtdProcessing.Ignore;
            // Disposing the returned reader closes the web or file stream underneath it.
            settings.CloseInput = true;

            Uri uri;
            // Only absolute non-file uris go over the network. Relative paths and file uris are
            // opened as files.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile)
            {
                WebClient client = new WebClient();
                if (useDefaultCredentials)
                {
                    // The process's own network credentials are sent.
                    client.Credentials = CredentialCache.DefaultCredentials;
                }
                Stream stream = client.OpenRead(uri);
                return XmlReader.Create(stream, settings);
            }
            // FileShare.Read lets others read the file but not write it while it is open.
            return XmlReader.Create(new FileStream(url, FileMode.Open, FileAccess.Read, FileShare.Read), settings);
        }
    }
}
