// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Where a feature definition is installed, the solution it came with, and its element manifests.
    /// </summary>
    public sealed partial class SPFeatureDefinition
    {
        /// <summary>
        /// The folder name, as DisplayName.
        /// </summary>
        public string Name
        {
            get { return DisplayName; }
        }

        /// <summary>
        /// The solution that installed the feature; Guid.Empty when it was installed on its own.
        /// </summary>
        public Guid SolutionId { get; internal set; }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        /// <summary>
        /// The farm the definition is installed in.
        /// </summary>
        public object Parent
        {
            get { return SPFarm.Local; }
        }

        /// <summary>
        /// The elements of the feature's element manifests (each child element of their Elements root).
        /// No resources here: the same for every culture.
        /// </summary>
        public SPElementDefinitionCollection GetElementDefinitions(CultureInfo culture)
        {
            SPElementDefinitionCollection elements = new SPElementDefinitionCollection();
            foreach (string location in ElementManifests)
            {
                string path = Path.Combine(RootDirectory, location.Replace('\\', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    continue;
                }
                XmlDocument document = new XmlDocument();
                document.Load(path);
                foreach (XmlNode node in document.DocumentElement.ChildNodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element != null)
                    {
                        elements.Add(new SPElementDefinition(element, this));
                    }
                }
            }
            return elements;
        }
    }

    /// <summary>
    /// One element (ListInstance, Module, Field, ...) of a feature's element manifest.
    /// </summary>
    public sealed partial class SPElementDefinition
    {
        private readonly XmlElement m_xml;
        private readonly SPFeatureDefinition m_feature;

        internal SPElementDefinition(XmlElement xml, SPFeatureDefinition feature)
        {
            m_xml = xml;
            m_feature = feature;
        }

        /// <summary>
        /// The element's name, e.g. "Module".
        /// </summary>
        public string ElementType
        {
            get { return m_xml.LocalName; }
        }

        public XmlNode XmlDefinition
        {
            get { return m_xml; }
        }

        public SPFeatureDefinition FeatureDefinition
        {
            get { return m_feature; }
        }
    }

    /// <summary>
    /// The elements of a feature.
    /// </summary>
    public sealed partial class SPElementDefinitionCollection : IEnumerable<SPElementDefinition>
    {
        private readonly List<SPElementDefinition> m_elements = new List<SPElementDefinition>();

        internal void Add(SPElementDefinition element)
        {
            m_elements.Add(element);
        }

        public SPElementDefinition this[int index]
        {
            get { return m_elements[index]; }
        }

        public int Count
        {
            get { return m_elements.Count; }
        }

        public IEnumerator<SPElementDefinition> GetEnumerator()
        {
            return m_elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint
{

    public sealed partial class SPFeature
    {
        /// <summary>
        /// Where the definition is installed: the farm (definitions of sandboxed solutions are not made here).
        /// </summary>
        public SPFeatureDefinitionScope FeatureDefinitionScope
        {
            get { return SPFeatureDefinitionScope.Farm; }
        }
    }

    public sealed partial class SPFeaturePropertyCollection
    {
        public void Remove(SPFeatureProperty property)
        {
            m_properties.Remove(property);
        }

        /// <summary>
        /// Removes the property with the name, if there is one.
        /// </summary>
        public void Remove(string name)
        {
            m_properties.RemoveAll(p => p.Name == name);
        }

        /// <summary>
        /// The properties are kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }
    }

    public enum SPFeatureDefinitionScope
    {
        None = 0,
        Farm = 1,
        Site = 2,
        Web = 3
    }
}
