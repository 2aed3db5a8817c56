using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Xml;

namespace BrineRia.Common.Resources
{
    /// <summary>
    /// A resource manager that reads the strings of .resx files in a folder:
    /// <c>name.resx</c> for the neutral culture and <c>name.de.resx</c>, <c>name.de-CH.resx</c>... for the others.
    /// </summary>
    public class ResxResourceManager : ResourceManager
    {
        private readonly string m_directory;
        /// <summary>
        /// Parsed strings keyed by culture name, with the neutral culture under the empty name. A
        /// missing file is cached as an empty dictionary, so each file is read at most once.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> m_cultures = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Creates the manager for the files <paramref name="baseName"/>*.resx in <paramref name="directory"/>.
        /// </summary>
        public ResxResourceManager(string baseName, string directory)
        {
            BaseNameField = baseName;
            m_directory = directory;
        }

        /// <summary>
        /// The string <paramref name="name"/> for <paramref name="culture"/> (current UI culture if null),
        /// falling back to the parent cultures and the neutral file; null if none has it.
        /// </summary>
        public override string GetString(string name, CultureInfo culture)
        {
            CultureInfo current = culture ?? CultureInfo.CurrentUICulture;
            // Walks e.g. de-CH, then de, then the invariant culture. The invariant culture's
            // Parent is itself, hence the explicit stop.
            while (true)
            {
                string value;
                if (GetStrings(current).TryGetValue(name, out value))
                {
                    return value;
                }
                if (current.Equals(CultureInfo.InvariantCulture))
                {
                    return null;
                }
                current = current.Parent;
            }
        }

        private Dictionary<string, string> GetStrings(CultureInfo culture)
        {
            // GetString may run on several threads, and Dictionary does not support concurrent
            // writes.
            lock (m_cultures)
            {
                Dictionary<string, string> strings;
                if (!m_cultures.TryGetValue(culture.Name, out strings))
                {
                    // The invariant culture has an empty Name and maps to the neutral file
                    // "name.resx".
                    string fileName = culture.Name.Length == 0 ? BaseNameField + ".resx" : BaseNameField + "." + culture.Name + ".resx";
                    strings = ReadResx(Path.Combine(m_directory, fileName));
                    m_cultures.Add(culture.Name, strings);
                }
                return strings;
            }
        }

        private static Dictionary<string, string> ReadResx(string path)
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();
            if (!File.Exists(path))
            {
                return strings;
            }
            XmlDocument document = new XmlDocument();
            // Without a resolver, DTDs and external entities named in the file are not fetched.
            document.XmlResolver = null;
            document.Load(path);
            foreach (XmlElement data in document.SelectNodes("/root/data[@name]"))
            {
                // only string resources: no type or mime type
                if (data.HasAttribute("type") || data.HasAttribute("mimetype"))
                {
                    continue;
                }
                XmlNode value = data.SelectSingleNode("value");
                // A later duplicate name overwrites an earlier one. A data element without a value
                // element gives an empty string.
                strings[data.GetAttribute("name")] = value == null ? string.Empty : value.InnerText;
            }
            return strings;
        }
    }
}
