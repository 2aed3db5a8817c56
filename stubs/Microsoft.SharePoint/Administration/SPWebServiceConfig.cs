// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// web.config modifications and document parsers of the content service.
    /// </summary>
    public sealed partial class SPWebService
    {
        private readonly Dictionary<string, SPDocumentParser> m_pluggableParsers = new Dictionary<string, SPDocumentParser>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, List<SPWebConfigModification>> m_applied = new Dictionary<Guid, List<SPWebConfigModification>>();

        /// <summary>
        /// The document parsers by file extension.
        /// </summary>
        public Dictionary<string, SPDocumentParser> PluggableParsers
        {
            get { return m_pluggableParsers; }
        }

        /// <summary>
        /// Applies each web application's WebConfigModifications, by Sequence, to the web.config in the folder of
        /// its Default zone; modifications applied before and since removed from the collection are taken out.
        /// </summary>
        public void ApplyWebConfigModifications()
        {
            foreach (SPWebApplication webApplication in WebApplications)
            {
                string file = Path.Combine(webApplication.GetIisSettingsWithFallback(SPUrlZone.Default).Path.FullName, "web.config");
                if (!File.Exists(file))
                {
                    continue;
                }
                XmlDocument document = new XmlDocument();
                document.PreserveWhitespace = true;
                document.Load(file);

                List<SPWebConfigModification> applied;
                if (m_applied.TryGetValue(webApplication.Id, out applied))
                {
                    foreach (SPWebConfigModification removed in applied.Where(m => !webApplication.WebConfigModifications.Contains(m)))
                    {
                        Unapply(document, removed);
                    }
                }
                List<SPWebConfigModification> current = webApplication.WebConfigModifications.OrderBy(m => m.Sequence).ToList();
                foreach (SPWebConfigModification modification in current)
                {
                    Apply(document, modification);
                }
                m_applied[webApplication.Id] = current;
                if (System.Web.Hosting.HostingEnvironment.IsHosted)
                {
                    SaveInApplication(document, file);
                }
                else
                {
                    document.Save(file);
                }
            }
        }

        /// <summary>
        /// The farm lives in the web application's AppDomain, which Mono's System.Web restarts when web.config changes
        /// (SharePoint's farm outlives that): the restart is held off, as for a save through the configuration API,
        /// and the cached configuration is dropped, so that the application reads the new file.
        /// </summary>
        private static void SaveInApplication(XmlDocument document, string file)
        {
            const System.Reflection.BindingFlags Internal = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            Type manager = typeof(System.Web.Configuration.WebConfigurationManager);
            manager.GetMethod("SuppressAppReload", Internal).Invoke(null, new object[] { true });
            document.Save(file);
            ((System.Collections.Hashtable)manager.GetField("configurations", Internal).GetValue(null)).Clear();
            object sections = manager.GetField("sectionCache", Internal).GetValue(null);
            sections.GetType().GetMethod("Clear").Invoke(sections, null);
        }

        private static void Apply(XmlDocument document, SPWebConfigModification modification)
        {
            XmlElement parent = document.SelectSingleNode(modification.Path) as XmlElement;
            if (parent == null)
            {
                throw new SPException("Failed to apply a web.config modification: \"" + modification.Path + "\" was not found (owner " + modification.Owner + ").");
            }
            switch (modification.Type)
            {
                case SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute:
                    parent.SetAttribute(modification.Name, modification.Value);
                    break;
                case SPWebConfigModification.SPWebConfigModificationType.EnsureSection:
                    if (parent.SelectSingleNode(modification.Name) == null)
                    {
                        // .NET reads configSections only as the first element of the configuration.
                        XmlElement section = document.CreateElement(modification.Name);
                        if (modification.Name == "configSections")
                        {
                            parent.PrependChild(section);
                        }
                        else
                        {
                            parent.AppendChild(section);
                        }
                    }
                    break;
                default:
                    if (parent.SelectSingleNode(modification.Name) == null)
                    {
                        XmlDocumentFragment fragment = document.CreateDocumentFragment();
                        fragment.InnerXml = modification.Value;
                        parent.AppendChild(fragment);
                    }
                    break;
            }
        }

        private static void Unapply(XmlDocument document, SPWebConfigModification modification)
        {
            XmlElement parent = document.SelectSingleNode(modification.Path) as XmlElement;
            if (parent == null)
            {
                return;
            }
            if (modification.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute)
            {
                parent.RemoveAttribute(modification.Name);
            }
            else if (modification.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode)
            {
                XmlNode node = parent.SelectSingleNode(modification.Name);
                if (node != null)
                {
                    parent.RemoveChild(node);
                }
            }
        }
    }

    /// <summary>
    /// A document parser (an IFilter-like COM class) registered for a file extension. There is no COM here:
    /// ClassId is what the ProgId names in no registry, Guid.Empty.
    /// </summary>
    public sealed partial class SPDocumentParser
    {
        private readonly string m_progId;
        private readonly string m_fileExtension;

        public SPDocumentParser(string progId, string fileExtension)
        {
            m_progId = progId;
            m_fileExtension = fileExtension;
        }

        public string ProgId
        {
            get { return m_progId; }
        }

        public string FileExtension
        {
            get { return m_fileExtension; }
        }

        public Guid ClassId
        {
            get { return Guid.Empty; }
        }
    }
}
