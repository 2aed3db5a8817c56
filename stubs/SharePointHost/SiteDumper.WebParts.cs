// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace SharePointHost
{
    /// <summary>
    /// The web parts of the pages: zone, index, state and the settings that differ from a new web part of the type.
    /// </summary>
    public static partial class SiteDumper
    {
        private static void WriteWebParts(TextWriter output, SPFile file, string indent)
        {
            if (!file.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            using (SPLimitedWebPartManager manager = file.GetLimitedWebPartManager(PersonalizationScope.Shared))
            {
                foreach (WebPart part in manager.WebParts)
                {
                    output.WriteLine(indent + "web part " + part.ID + " " + part.GetType().Name + " \"" + part.Title + "\" zone "
                        + manager.GetZoneID(part) + "#" + part.ZoneIndex + (part.Hidden ? " hidden" : "") + (part.IsClosed ? " closed" : ""));
                    IDictionary<string, string> defaults = Settings(manager, (WebPart)Activator.CreateInstance(part.GetType()));
                    foreach (KeyValuePair<string, string> setting in Settings(manager, part))
                    {
                        string value;
                        if (setting.Key != "Title" && setting.Key != "Hidden" && setting.Key != "ZoneID" && (!defaults.TryGetValue(setting.Key, out value) || value != setting.Value))
                        {
                            output.WriteLine(indent + "  " + setting.Key + " = " + Format(setting.Value));
                        }
                    }
                }
                foreach (SPWebPartConnection connection in manager.SPWebPartConnections)
                {
                    SPRowToParametersTransformer transformer = connection.Transformer as SPRowToParametersTransformer;
                    output.WriteLine(indent + "connection " + connection.ProviderID + " " + connection.ProviderConnectionPoint.ID
                        + " -> " + connection.ConsumerID + " " + connection.ConsumerConnectionPoint.ID + (transformer == null ? ""
                        : " fields " + string.Join(",", transformer.ProviderFieldNames) + " -> " + string.Join(",", transformer.ConsumerFieldNames)));
                }
            }
        }

        /// <summary>
        /// The web part's settings as its export (a .webpart definition) writes them.
        /// </summary>
        private static IDictionary<string, string> Settings(SPLimitedWebPartManager manager, WebPart part)
        {
            XmlDocument doc = new XmlDocument();
            using (XmlWriter writer = doc.CreateNavigator().AppendChild())
            {
                manager.ExportWebPart(part, writer);
            }
            Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XmlElement property in doc.GetElementsByTagName("property", "http://schemas.microsoft.com/WebPart/v3"))
            {
                settings[property.GetAttribute("name")] = property.GetAttribute("null") == "true" ? null : property.InnerText;
            }
            return settings;
        }
    }
}
