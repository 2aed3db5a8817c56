/*
 * Reads a named configuration section through ConfigurationManager and copies its entries into a
 * new string dictionary, accepting a NameValueCollection or any IDictionary section; a missing
 * section or any other section type yields null rather than an empty dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Application configuration.
    /// </summary>
    public static class ConfigurationUtils
    {
        /// <summary>
        /// The key/value pairs of a configuration section read by a NameValueSectionHandler or DictionarySectionHandler;
        /// null when the section is missing.
        /// </summary>
        public static IDictionary<string, string> GetConfigurationDictionary(string sectionName)
        {
            object section = ConfigurationManager.GetSection(sectionName);
            Dictionary<string, string> result = null;
            if (section is NameValueCollection)
            {
                NameValueCollection values = (NameValueCollection)section;
                result = new Dictionary<string, string>();
                // Enumerating a NameValueCollection gives its keys; the indexer joins several
                // values of one key with commas.
                foreach (string key in values)
                {
                    result[key] = values[key];
                }
            }
            else if (section is IDictionary)
            {
                result = new Dictionary<string, string>();
                foreach (DictionaryEntry entry in (IDictionary)section)
                {
                    // Keys become text by ToString, so two keys with equal text leave the later
                    // value; a null value stays null.
                    result[entry.Key.ToString()] = entry.Value == null ? null : entry.Value.ToString();
                }
            }
            return result;
        }
    }
}
