// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.IO;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Activating a site or web feature provisions the files of the Module elements of its element manifests
    /// into the web (the root web for a site feature), ghosted when their Type is Ghostable or GhostableInLibrary.
    /// </summary>
    public sealed partial class SPFeatureCollection
    {
        private void ProvisionModules(SPFeatureDefinition definition)
        {
            SPSite site = m_parent as SPSite;
            SPWeb web = site != null ? site.RootWeb : m_parent as SPWeb;
            if (web == null)
            {
                return;
            }
            foreach (SPElementDefinition element in definition.GetElementDefinitions(null))
            {
                XmlElement module = (XmlElement)element.XmlDefinition;
                if (element.ElementType != "Module" || (module.GetAttribute("RootWebOnly") == "TRUE" && !web.IsRootWeb))
                {
                    continue;
                }
                foreach (XmlNode node in module.ChildNodes)
                {
                    XmlElement file = node as XmlElement;
                    if (file == null || file.LocalName != "File")
                    {
                        continue;
                    }
                    string url = file.GetAttribute("Url");
                    string source = file.HasAttribute("Path") ? file.GetAttribute("Path") : url;
                    byte[] content = File.ReadAllBytes(Path.Combine(definition.RootDirectory, module.GetAttribute("Path"), source.Replace('\\', '/')));
                    string folder = module.GetAttribute("Url");
                    SPFile added = web.Files.Add(folder.Length == 0 ? url : folder.TrimEnd('/') + "/" + url, content, true);
                    added.SetProvisionedContent(content, file.GetAttribute("Type").StartsWith("Ghostable"));
                }
            }
        }
    }
}
